namespace Calvonix.Core.Models;

/// <summary>
/// 门店档案单例。
///
/// 唯一行 Id=1。
/// 字段都为可选（用户可全部留空）。
/// </summary>
public class ShopSettings
{
    /// <summary>唯一单例 ID（固定 1）。</summary>
    public int Id { get; set; } = 1;

    /// <summary>门店名。</summary>
    public string Name { get; set; } = "";

    /// <summary>电话。</summary>
    public string? Phone { get; set; }

    /// <summary>地址。</summary>
    public string? Address { get; set; }
}
