/*
 * Holds one sync server reply: HTTP status, parsed JSON body, its ok flag and code. Local builds
 * failures that never got an HTTP reply.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ZendeRix.Models;

namespace ZendeRix.cs.SyncV2;

internal sealed class V2Reply
{
    public int Status;                // 0 = no HTTP reply (timeout/network)
    public bool Ok;
    public JsonElement Body;
    public string Code = "";
    public static V2Reply Local(string code) => new() { Status = 0, Ok = false, Code = code };
    /// <summary>
    /// Empty unless the body is an object with a string detail.
    /// </summary>
    public string Detail => Body.ValueKind == JsonValueKind.Object
        && Body.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String
        ? d.GetString() ?? "" : "";
}
