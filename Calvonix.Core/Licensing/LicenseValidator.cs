/*
 * Checks license text of the form base64 payload, a dot, then base64 signature against an RSA
 * public key and reports the result as a LicenseStatus. Encode builds that text from
 * CanonicalBytes, the compact null-skipping JSON of a payload, and a signature. Validate decodes
 * both halves, parses the payload, verifies the signature over the decoded payload bytes as they
 * are, then checks the expiry date. Every rejection goes through Fail, so callers get a status
 * with a message rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calvonix.Core.Licensing;

/// <summary>
/// 单次启动期间的授权状态。
/// </summary>
public class LicenseStatus
{
    public bool IsValid { get; init; }
    public bool IsExpired { get; init; }
    public bool IsInTrial { get; init; }
    public DateTime? TrialEnds { get; init; }
    public LicensePayload? Payload { get; init; }
    public string Message { get; init; } = "";

    public string Customer => Payload?.Customer ?? "";
    public DateTime? Expires => Payload?.Expires;

    /// <summary>距到期/试用结束剩余天数；永久授权 / 无授权时为 null。</summary>
    public int? DaysLeft
    {
        get
        {
            // While in trial, TrialEnds is used even if a payload also carries Expires.
            var end = IsInTrial ? TrialEnds : Expires;
            if (end is null) return null;
            // Only dates are compared, so time of day is ignored: an end date three days after
            // today gives 3, and past dates clamp to 0 below.
            var days = (int)Math.Ceiling((end.Value.Date - DateTime.Today).TotalDays);
            return days < 0 ? 0 : days;
        }
    }
}

/// <summary>
/// 授权验证 —— 仅用公钥验证签名。
/// </summary>
public static class LicenseValidator
{
    /// <summary>获取负载的规范字节序列（紧凑 JSON，忽略 null 字段）。</summary>
    public static byte[] CanonicalBytes(LicensePayload p)
    {
        // Null properties are omitted and nothing is indented; Encode embeds exactly these bytes,
        // so a signature passed to it must cover this same byte sequence.
        var json = JsonSerializer.Serialize(p, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
        });
        return Encoding.UTF8.GetBytes(json);
    }

    /// <summary>把 payload + signature 编码成授权文件文本。</summary>
    public static string Encode(LicensePayload payload, byte[] signature)
    {
        var payloadLine = System.Convert.ToBase64String(CanonicalBytes(payload));
        var signatureLine = System.Convert.ToBase64String(signature);
        // Base64 never contains a dot, so Validate's Split('.') can separate the two halves
        // unambiguously.
        return $"{payloadLine}.{signatureLine}";
    }

    public static LicenseStatus Validate(string licenseText, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(licenseText))
            return Fail("授权文件为空。");

        // Trimming first keeps surrounding whitespace out of the halves; no dot or more than one
        // dot gives a part count other than 2.
        var parts = licenseText.Trim().Split('.');
        if (parts.Length != 2)
            return Fail("授权文件格式无效（应为 <base64>.<base64> 单行）。");

        // 容错：用户复制时可能混入换行、空格、Tab 等空白字符。
        var payloadB64 = StripWhitespace(parts[0]);
        var sigB64 = StripWhitespace(parts[1]);

        byte[] payloadBytes;
        byte[] sig;
        try
        {
            // The bare catch turns malformed base64 into a failure status instead of an exception.
            payloadBytes = Convert.FromBase64String(payloadB64);
        }
        catch
        {
            return Fail("授权文件编码损坏（payload base64 解析失败）。");
        }
        try
        {
            sig = Convert.FromBase64String(sigB64);
        }
        catch
        {
            return Fail("授权文件编码损坏（signature base64 解析失败）。");
        }

        LicensePayload? payload;
        try
        {
            // A JSON literal null deserializes to null without throwing, which is why null is
            // checked separately.
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
            if (payload is null) return Fail("授权文件内容解析失败。");
        }
        catch
        {
            return Fail("授权文件内容解析失败。");
        }

        try
        {
            // The signature is checked over the decoded payload bytes, not over a re-serialized
            // copy, so any formatting the signer used is accepted; a bad PEM throws inside this
            // try and its message is returned.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            var ok = rsa.VerifyData(
                payloadBytes, sig,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            if (!ok) return Fail("授权签名验证失败（可能被篡改或来自非法发证者）。");
        }
        catch (Exception ex)
        {
            return Fail("签名验证失败：" + ex.Message);
        }

        // Compared by date, so a license expiring today stays valid until the day ends; a payload
        // without Expires never expires.
        var expired = payload.Expires.HasValue && payload.Expires.Value.Date < DateTime.Today;
        // An expired but correctly signed license still carries its Payload, so Customer and
        // Expires remain available.
        return new LicenseStatus
        {
            IsValid = !expired,
            IsExpired = expired,
            Payload = payload,
            Message = expired
                ? $"授权已于 {payload.Expires:yyyy-MM-dd} 到期，请续期。"
                : $"已授权给 {payload.Customer}。",
        };
    }

    /// <summary>
    /// Payload stays null here, so Customer is empty and Expires is null on every failure.
    /// </summary>
    private static LicenseStatus Fail(string msg) => new() { IsValid = false, Message = msg };

    private static string StripWhitespace(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (!char.IsWhiteSpace(c)) sb.Append(c);
        }
        return sb.ToString();
    }
}
