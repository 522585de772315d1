/*
 * The enum is serialized in JSON as its member name string, not as an integer.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Llm;

[JsonConverter(typeof(JsonStringEnumConverter<CerebrasCharacterModelAvailability>))]
public enum CerebrasCharacterModelAvailability
{
    Available,
    Retired
}
