// Stand-in for the program's backend HTTP API: a small local server that answers the paths the
// desktop program calls, keeps what it is sent under its data folder and gives it back. It is not
// the real service: no language model, no payment, one local account.
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldevan.Stubs.Backend;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var dataDirectory = builder.Configuration["DataDirectory"]
    ?? Environment.GetEnvironmentVariable("BACKEND_STUB_DATA")
    ?? Path.Combine(AppContext.BaseDirectory, "data");
builder.Services.AddSingleton(new StubStore(dataDirectory, Path.Combine(AppContext.BaseDirectory, "Seed")));
builder.Services.AddSingleton<StubSessions>();
// Uploads of VRM models go up to 256 MiB (DesktopCharacterClient.MaxVrmBytes).
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);

var app = builder.Build();
app.MapAuthEndpoints();
app.MapBillingEndpoints();
app.MapUpdateEndpoints();
app.MapCharacterEndpoints();
app.MapContentBlobs();
app.MapAssetEndpoints();
app.MapMemoryEndpoints();
app.MapObservabilityEndpoints();
app.MapFrontendPages();
app.MapLlmEndpoints();
app.MapSpeechEndpoints();
app.MapVoicepacketEndpoints();
app.MapMotionEndpoints();
app.MapVrmModelEndpoints();
app.MapMarketplaceEndpoints();
app.Run();
