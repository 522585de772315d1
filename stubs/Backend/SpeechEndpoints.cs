// Stand-in backend: speech. Synthesis is handed to espeak-ng and recognition to pocketsphinx (with
// sox to make the 16 kHz mono WAV it reads), all from Debian's packages; the voice varies with the
// voicepacket or marketplace item asked for.
using System.Diagnostics;

namespace Taldevan.Stubs.Backend;

public static class SpeechEndpoints
{
    public static void MapSpeechEndpoints(this WebApplication app)
    {
        app.MapPost("api/voice/stt/transcribe", async (HttpContext context) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Results.Unauthorized();
            if (!context.Request.HasFormContentType)
                return Results.BadRequest(new { message = "multipart form with file is required" });
            var form = await context.Request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { Length: > 0 } file)
                return Results.BadRequest(new { message = "file is required" });

            var directory = Directory.CreateTempSubdirectory("stt-");
            try
            {
                var input = Path.Combine(directory.FullName, "input.wav");
                var prepared = Path.Combine(directory.FullName, "16k.wav");
                await using (var stream = File.Create(input))
                    await file.CopyToAsync(stream);
                var (soxCode, _, soxError) = await RunAsync("sox", [input, "-r", "16000", "-c", "1", "-b", "16", prepared]);
                if (soxCode != 0)
                    return Results.BadRequest(new { message = "音声を読み取れませんでした: " + soxError.Trim() });
                var (code, text, error) = await RunAsync("pocketsphinx_continuous", ["-infile", prepared, "-logfn", "/dev/null"]);
                if (code != 0)
                    return Results.Problem("pocketsphinx failed: " + error.Trim());
                var seconds = (new FileInfo(prepared).Length - 44) / 32000.0;
                return Results.Ok(new
                {
                    text = string.Join(' ', text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
                    duration = Math.Round(Math.Max(0, seconds), 3)
                });
            }
            finally
            {
                directory.Delete(recursive: true);
            }
        });

        app.MapPost("api/voice/tts/speak", async (SpeakRequest request, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is not { } owner)
                return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(request.Text))
                return Results.BadRequest(new { message = "text is required" });
            var voiceSeed = "default";
            if (request.VoicepacketId is { } id)
            {
                if (VoicepacketEndpoints.Visible(store, owner).FirstOrDefault(item => item.Id == id) is not { } voicepacket)
                    return Results.NotFound(new { message = "voicepacket not found" });
                voiceSeed = voicepacket.TtsKind + voicepacket.Name;
            }

            return Results.File(await SynthesizeAsync(request.Text, voiceSeed), "audio/wav");
        });

        app.MapPost("api/voice/tts/marketplace/speak", async (MarketplaceSpeakRequest request, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(request.Text))
                return Results.BadRequest(new { message = "text is required" });
            var product = MarketplaceEndpoints.Catalogue(store).FirstOrDefault(item => item.Release.Id == request.ReleaseId);
            var item = product?.Items.FirstOrDefault(entry => entry.Id == request.ItemId && entry.Kind == "voicepacket");
            return item is null
                ? Results.NotFound(new { message = "marketplace voice not found" })
                : Results.File(await SynthesizeAsync(request.Text, item.TtsKind + item.DisplayName), "audio/wav");
        });
    }

    /// <summary>
    /// A WAV of the text by espeak-ng: Japanese when the text holds Japanese letters, else English;
    /// the variant and pitch are picked by the voice seed.
    /// </summary>
    public static async Task<byte[]> SynthesizeAsync(string text, string voiceSeed)
    {
        string[] variants = ["f2", "f3", "m3", "f4", "m1"];
        var hash = voiceSeed.Aggregate(7, (value, c) => (value * 31 + c) & 0x7fffffff);
        var language = text.Any(c => c is >= '\u3040' and <= '\u30ff' or >= '\u4e00' and <= '\u9fff') ? "ja" : "en-us";
        var path = Path.Combine(Path.GetTempPath(), $"tts-{Guid.NewGuid():N}.wav");
        try
        {
            var (code, _, error) = await RunAsync(
                "espeak-ng",
                ["-v", $"{language}+{variants[hash % variants.Length]}", "-p", (30 + hash % 40).ToString(), "-w", path, "--stdin"],
                text);
            if (code != 0)
                throw new InvalidOperationException("espeak-ng failed: " + error);
            return await File.ReadAllBytesAsync(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static async Task<(int Code, string Output, string Error)> RunAsync(string program, string[] arguments, string? input = null)
    {
        var start = new ProcessStartInfo(program)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null)
            await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }

    public sealed record SpeakRequest(string? Text, Guid? VoicepacketId);

    public sealed record MarketplaceSpeakRequest(Guid ReleaseId, Guid ItemId, string? Text);
}
