/*
 * Holds a worker join bundle as a JSON object whose short keys (url, token, exp, caPem) come from
 * JsonPropertyName, with WorkerJoinBundleJsonContext generating its serializer. DataAnnotations
 * mark every property required and cap each string's length.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace RevProxy.Models;

public class WorkerJoinBundleModel
{
    [Required]
    [MaxLength(4096)]
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [Required]
    [MaxLength(8192)]
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [Required]
    [JsonPropertyName("exp")]
    public DateTimeOffset Exp { get; set; }

    [Required]
    [MaxLength(8192)]
    [JsonPropertyName("ca")]
    public string Ca { get; set; } = string.Empty;

    [Required]
    [JsonPropertyName("regionId")]
    public Guid RegionId { get; set; }

    [Required]
    [MaxLength(64)]
    [JsonPropertyName("regionCode")]
    public string RegionCode { get; set; } = string.Empty;

    [Required]
    [MaxLength(64)]
    [JsonPropertyName("pool")]
    public string Pool { get; set; } = string.Empty;

    /// <summary>
    /// CaPem allows up to 65535 characters, well beyond Ca's 8192 limit.
    /// </summary>
    [Required]
    [MaxLength(65535)]
    [JsonPropertyName("caPem")]
    public string CaPem { get; set; } = string.Empty;
}
