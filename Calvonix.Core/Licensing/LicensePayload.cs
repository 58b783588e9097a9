namespace Calvonix.Core.Licensing;

/// <summary>
/// 授权内容。签名覆盖其规范 JSON，属性顺序不可改动。
/// </summary>
public class LicensePayload
{
    /// <summary>授权客户名。</summary>
    public string Customer { get; set; } = "";

    /// <summary>到期日；null 表示永久授权。</summary>
    public DateTime? Expires { get; set; }
}
