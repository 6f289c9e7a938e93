using Newtonsoft.Json;

namespace QuameTro.Launcher.Core.Models;

public class ApiResult<T> : SimpleResult
{
    [JsonProperty("data")]
    public T? Data { get; set; }
}
