/*
 * Error record reported when a selected model is unavailable.
 */
namespace Taldevan.Shared.BackendDesktop.Llm;

public sealed record LlmModelUnavailableError(
    string Error,
    string Provider,
    string Model,
    string ReplacementModel,
    string Message)
{
    /// <summary>
    /// Fills in fixed error and provider codes. If the catalog gives no replacement, it falls back
    /// to "cerebras-latest-model".
    /// </summary>
    public static LlmModelUnavailableError ForCerebras(string model)
    {
        return new LlmModelUnavailableError(
            "llm_model_unavailable",
            "cerebras",
            model,
            CerebrasCharacterModelCatalog.ReplacementSelectionId(model) ?? "cerebras-latest-model",
            "The selected model is no longer available.");
    }
}
