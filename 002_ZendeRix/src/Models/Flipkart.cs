/*
 * Newtonsoft.Json shapes for Flipkart API replies: a base response with an error list and message,
 * a generic variant with a payload, error entries, and an access-token reply.
 */
namespace ZendeRix.Models;

using Newtonsoft.Json;

public class FlipkartApiResponse
{
    [JsonProperty("errors")]
    public List<FlipkartError>? Errors { get; set; }

    /// <summary>
    /// Compares Status to "success" ignoring case. Status and Data are marked JsonIgnore, so
    /// deserializing never fills them; the calling code must set them.
    /// </summary>
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string Status { get; set; } = "";

    [JsonProperty("errorMessage")]
    public string Message { get; set; } = "";
}

public class FlipkartApiResponse<T> : FlipkartApiResponse
{
    [JsonIgnore]
    public T Data { get; set; }
}




public class FlipkartError
{
    [JsonProperty("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonProperty("errorDescription")]
    public string? ErrorDescription { get; set; }
}

public class FlipkartTokenResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("token_type")]
    public string? TokenType { get; set; }

    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonProperty("scope")]
    public string? Scope { get; set; }
}
