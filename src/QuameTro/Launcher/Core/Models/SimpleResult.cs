/*
 * Binds a JSON reply's success, message and error_code fields; ErrorCode stays null when the field
 * is absent.
 */
using Newtonsoft.Json;

namespace QuameTro.Launcher.Core.Models;

public class SimpleResult
{
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;

    [JsonProperty("error_code")]
    public string? ErrorCode { get; set; }
}
