/*
 * Supplies the fixture for the session tests: a collection that never runs in parallel, a local
 * HTTP backend with canned answers that logs every request, a fake system browser that completes
 * the sign-in redirect, and SessionHarness. A test creates the harness first, because its
 * constructor points HOME at a fresh temp folder and the backend URL at the test server. It then
 * calls CreateViewModel, which wires the full set of desktop services into a MainWindowViewModel.
 * Disposing the harness last restores the saved variables, stops the backend and deletes the temp
 * folder.
 */
using System.Net.Http;
using System.Text;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Display.Services;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Tests.Clients;
using Taldevan.Tests.WindowOrchestration;

namespace Taldevan.Tests.Session;

/// <summary>
/// Parallel runs are disabled because the harness sets HOME, XDG_DATA_HOME and the backend URL for
/// the whole process.
/// </summary>
[CollectionDefinition("session", DisableParallelization = true)]
public sealed class SessionCollection;

/// <summary>
/// A backend on 127.0.0.1 that signs one account in, refreshes and revokes its tokens, answers
/// billing as unpaid (unless a test answers a path itself), and keeps the path of every request.
/// </summary>
internal sealed class SessionBackend : IDisposable
{
    private readonly LocalBackend _backend;
    /// <summary>
    /// Counts answered requests atomically; the token answer to the n-th request carries access-n
    /// and refresh-n.
    /// </summary>
    private int _issued;

    public SessionBackend()
    {
        _backend = new LocalBackend(Answer);
    }

    public Uri BaseUri => _backend.BaseUri;

    /// <summary>Each request so far, as "METHOD path authorization".</summary>
    public List<string> Requests
    {
        get
        {
            // Holds the lock on the shared list while it is copied, so the snapshot is taken as a
            // whole.
            lock (_backend.Requests)
            {
                // The query string is dropped, so "/x?a=1" is listed as "/x". A missing
                // Authorization leaves a trailing space, as in "POST /api/auth/desktop/refresh ".
                return _backend.Requests.Select(request => $"{request.Method} {request.Path.Split('?')[0]} {request.Authorization}").ToList();
            }
        }
    }

    /// <summary>A test's own answers by path, taken before the ones above.</summary>
    public Dictionary<string, string> Answers { get; } = [];

    private (int Status, byte[] Body, string ContentType) Answer(string path)
    {
        // Incremented for every request, including test-provided answers and 404s, so token
        // numbers depend on the full request order.
        var n = Interlocked.Increment(ref _issued);
        // A test's own answer for a path wins and always gets status 200. Otherwise the exact path
        // picks a canned answer, and any other path gets 404 with an empty body.
        var (status, body) = Answers.TryGetValue(path, out var answer) ? (200, answer) : path switch
        {
            "/api/auth/desktop/token" or "/api/auth/desktop/refresh" => (200,
                $$"""{"user":{"id":"6a1f3c2e-0d4b-4f7a-9a51-2b8c7d6e5f40","cognitoSub":"sub-1","email":"a@example.com","displayName":"Aoi"},"tokenType":"Bearer","expiresIn":3600,"accessToken":"access-{{n}}","refreshToken":"refresh-{{n}}"}"""),
            "/api/auth/desktop/logout" => (204, ""),
            "/api/billing/subscription" => (200,
                """{"status":"none","isActive":false,"cancelAtPeriodEnd":false,"canManageBilling":false,"checkoutMode":"start_now"}"""),
            "/api/observability/crashes" => (202, ""),
            "/api/voice/voicepackets" => (200,
                """[{"id":"5b0e7a52-6a43-4c1e-9a51-0c3f00000001","scope":"PUBLIC","name":"みお (標準)","ttsKind":"mio","createdAt":"2026-01-01T00:00:00Z","updatedAt":"2026-01-01T00:00:00Z"}]"""),
            _ => (404, ""),
        };
        // Every answer, including the empty 204, 202 and 404 bodies, is labelled application/json.
        return (status, Encoding.UTF8.GetBytes(body), "application/json");
    }

    public void Dispose() => _backend.Dispose();
}

/// <summary>
/// The system browser: it follows the sign-in page straight back to the program's callback with a
/// code, as a signed-in browser would, unless told to stay silent.
/// </summary>
internal sealed class CallbackBrowser : ISystemBrowserLauncher
{
    public bool Silent { get; set; }

    public void Open(Uri uri)
    {
        // When silent, nothing is requested, so the sign-in stays pending until a test cancels it.
        if (Silent)
        {
            return;
        }

        // Reads redirect_uri and state from the sign-in URL, then builds the callback with a fixed
        // code and the state escaped back into the query.
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var callback = $"{query["redirect_uri"]}?code=code-1&state={Uri.EscapeDataString(query["state"]!)}";
        // Runs on the thread pool without being awaited, so Open returns before the callback
        // request is made; a failure of the GET is not observed.
        _ = Task.Run(async () =>
        {
            using var client = new HttpClient();
            await client.GetAsync(callback);
        });
    }
}

/// <summary>
/// Builds the main view model as DesktopRuntimeServices.CreateDefault does, with the data folders
/// under a temporary HOME, the auth service pointed at the test backend and inline UI dispatch.
/// </summary>
internal sealed class SessionHarness : IAsyncDisposable
{
    /// <summary>
    /// These field initializers run before the constructor body, so they capture the values from
    /// before the harness changes them, and DisposeAsync restores those values.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public SessionHarness()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        // Cleared so that the data folders fall back to HOME/.local/share, the layout that
        // SecretsPath and the tests' journal path assume.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable(Taldevan.Desktop.DaldalixDesktopProduct.BackendUrlEnvironmentVariable, Backend.BaseUri.ToString());
    }

    /// <summary>
    /// Each harness gets a new temp folder, so stored sessions and settings never carry over
    /// between tests.
    /// </summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("session-tests-").FullName;

    public SessionBackend Backend { get; } = new();

    public CallbackBrowser Browser { get; } = new();

    /// <summary>
    /// The file that the token store reads and writes; tests seed it or check that it was removed.
    /// </summary>
    public string SecretsPath => Path.Combine(Home, ".local", "share", "daldalix-desktop", "Auth", "session.json");

    /// <summary>
    /// Each call builds a new service graph. The character library store gets its access token
    /// through auth.GetValidSessionAsync and receives null when no session exists.
    /// </summary>
    public MainWindowViewModel CreateViewModel()
    {
        var renderer = new CharacterRendererSession();
        var updates = new DaldalixDesktopUpdateService();
        var motionPlayback = new MotionPlaybackService(renderer);
        var motionAssetCatalog = new MotionAssetCatalog();
        var motionPlaybackController = new MotionPlaybackController(motionPlayback, motionAssetCatalog);
        var watchdog = new SystemMotionWatchdogScheduler();
        var bodyMotion = new BodyMotionOrchestrator(
            renderer,
            motionPlaybackController,
            new RendererMotionPlayer(renderer, motionPlayback, watchdog),
            watchdog,
            null);
        // Sign-in goes through the harness browser, and tokens are saved at SecretsPath.
        var auth = new DesktopAuthService(
            new TaldevanAuthOptions(Backend.BaseUri, null),
            new FileAuthTokenSecretStore(SecretsPath),
            Browser,
            NullAuthLog.Instance);
        var microphone = new MicrophoneCaptureCoordinator();
        // The same microphone coordinator is passed both to the audio services and to the runtime
        // services.
        var audio = DesktopAudioStartupServices.Create(null, null, null, null, null, microphone);
        // UI work goes through InlineDispatcher rather than a UI thread, and the shell opens links
        // through the same fake browser.
        var services = new DesktopRuntimeServices(
            renderer,
            updates,
            new DisplaySettingsStore(),
            new AppAppearanceSettingsStore(),
            new VrmTransferService(renderer),
            motionPlayback,
            motionAssetCatalog,
            motionPlaybackController,
            bodyMotion,
            new BackendCharacterLibraryStore(
                new DesktopCharacterClient(auth.BackendBaseUri),
                async token => (await auth.GetValidSessionAsync(token))?.AccessToken),
            new CharacterPreviewRenderCaptureService(renderer),
            audio.AudioHost,
            audio.AudioDeviceService,
            audio.VoiceCaptureService,
            new DesktopCharacterClient(auth.BackendBaseUri),
            new DesktopVoicepacketClient(auth.BackendBaseUri),
            new DesktopLlmChatClient(auth.BackendBaseUri),
            new DesktopMemoryClient(auth.BackendBaseUri),
            new DesktopLlmObservabilityClient(auth.BackendBaseUri),
            audio.SpeechPlaybackService,
            auth,
            uiDispatcher: new InlineDispatcher(),
            browserLauncher: Browser,
            microphoneCaptureCoordinator: microphone);
        return new MainWindowViewModel(services);
    }

    public async ValueTask DisposeAsync()
    {
        // Puts back the values read at creation; a null removes a variable that was absent before.
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable(Taldevan.Desktop.DaldalixDesktopProduct.BackendUrlEnvironmentVariable, null);
        // The backend is stopped before the folder is removed.
        Backend.Dispose();
        await Task.Yield();
        try
        {
            // An IOException is swallowed, leaving the temp folder behind rather than failing the
            // test.
            Directory.Delete(Home, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
