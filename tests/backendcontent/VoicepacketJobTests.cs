using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;

namespace Taldevan.Tests.BackendContent;

public sealed class VoicepacketJobTests
{
    /// <summary>
    /// The himawari job as VoicepacketCreationViewModel runs it, against the backend stand-in
    /// (stubs/Backend, started here on a free loopback port): upload the ZIP to its target, submit
    /// the job, poll until it leaves the active states; the finished job names a new voicepacket
    /// in the list, built from the ZIP's recordings.
    /// </summary>
    [Fact]
    public async Task LivetoonJob_UploadSubmitAndPoll_MakesTheVoicepacketFromTheZip()
    {
        var data = Directory.CreateTempSubdirectory("voicepacket-job-");
        var port = FreePort();
        var baseUri = new Uri($"http://127.0.0.1:{port}/");
        using var backend = StartBackend(port, data.FullName);
        try
        {
            var token = await SignInAsync(baseUri);
            var zipPath = Path.Combine(data.FullName, "voice.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var (name, seconds) in new[] { ("a.wav", 1), ("b.wav", 2) })
                {
                    await using var entry = zip.CreateEntry(name).Open();
                    entry.Write(SilentWav(seconds));
                }

                zip.CreateEntry("notes.txt");
            }

            using var client = new DesktopVoicepacketClient(baseUri);
            var target = await client.CreateUploadTargetAsync(token, "voice.zip", new FileInfo(zipPath).Length, default);
            await client.UploadZipAsync(target, zipPath, default);
            var job = await client.CreateJobAsync(
                token, new VoicepacketJobCreateRequest("ひまわりテスト", target.ObjectKey, true, 1, 10, 300), default);
            var polls = 0;
            while (DesktopVoicepacketJobStatuses.IsActive(job.Status) && polls++ < 5)
                job = await client.GetJobAsync(token, job.Id, default);

            Assert.Equal(DesktopVoicepacketJobStatuses.Succeeded, job.Status);
            Assert.True(polls > 1);
            var made = Assert.Single(await client.ListAsync(token, default), voicepacket => voicepacket.Id == job.VoicepacketId);
            Assert.Equal(("ひまわりテスト", "PRIVATE", DesktopVoiceTtsKinds.Livetoon, 2, 3.0), (made.Name, made.Scope, made.TtsKind, made.ProcessedSegments, made.TotalDuration));
        }
        finally
        {
            backend.Kill(entireProcessTree: true);
            backend.WaitForExit();
            data.Delete(recursive: true);
        }
    }

    private static Process StartBackend(int port, string dataDirectory)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Taldevan.slnx")))
            root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "run", "--project", Path.Combine(root, "stubs/Backend/Backend.csproj"), "--", "--urls", $"http://127.0.0.1:{port}" })
            start.ArgumentList.Add(argument);
        start.Environment["BACKEND_STUB_DATA"] = dataDirectory;
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var probe = new HttpClient();
        for (var attempt = 0; attempt < 240; attempt++)
        {
            try
            {
                probe.GetAsync($"http://127.0.0.1:{port}/").GetAwaiter().GetResult();
                return process;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(500);
            }
        }

        process.Kill(entireProcessTree: true);
        throw new TimeoutException("the backend stand-in did not start");
    }

    /// <summary>The sign-in of the stand-in's one local account by the PKCE exchange the program makes.</summary>
    private static async Task<string> SignInAsync(Uri baseUri)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = baseUri };
        var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        const string redirect = "http://127.0.0.1:1/callback/";
        var login = await http.GetAsync(
            $"api/auth/desktop/login?redirect_uri={Uri.EscapeDataString(redirect)}&state=s1&code_challenge={challenge}&code_challenge_method=S256");
        var query = login.Headers.Location!.Query.TrimStart('?').Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
        var reply = await http.PostAsJsonAsync("api/auth/desktop/token", new { code = query["code"], codeVerifier = verifier, redirectUri = redirect });
        reply.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.GetProperty("accessToken").GetString()!;
    }

    private static byte[] SilentWav(int seconds)
    {
        const int rate = 16000;
        var data = seconds * rate * 2;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + data);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(data);
        writer.Write(new byte[data]);
        return stream.ToArray();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
