/*
 * Builds a receipt as a FlowDocument of one-line paragraphs from the shop settings and a session,
 * then prints it on the printer picked in the dialog; the discount, adjustment and total come from
 * the caller and are printed as given.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using Calvonix.Core.Models;

namespace Calvonix.Desktop.Services;

/// <summary>通过系统打印对话框打印纯文本收据。</summary>
public class PrintService
{
    private readonly ShopSettingsService _shop;
    public PrintService(ShopSettingsService shop) => _shop = shop;

    public void PrintReceipt(Session session, decimal discount, decimal adjustment, decimal total)
    {
        var dlg = new PrintDialog();
        // Cancelling the dialog returns before anything is read or built.
        if (dlg.ShowDialog() != true) return;

        var shop = _shop.Get();
        // A maximum ColumnWidth keeps the text in one column across the page.
        var doc = new FlowDocument { FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei"), FontSize = 12, PagePadding = new System.Windows.Thickness(24), ColumnWidth = double.MaxValue };
        void Line(string text) => doc.Blocks.Add(new Paragraph(new Run(text)) { Margin = new System.Windows.Thickness(0, 2, 0, 2) });

        Line(string.IsNullOrWhiteSpace(shop.Name) ? "收据" : shop.Name);
        if (!string.IsNullOrWhiteSpace(shop.Phone)) Line("电话：" + shop.Phone);
        if (!string.IsNullOrWhiteSpace(shop.Address)) Line("地址：" + shop.Address);
        Line("--------------------------------");
        // With no room loaded the text is a single space, which Trim turns into an empty string.
        Line("台桌：" + (session.IsQuickSale ? "零售" : session.Room?.Number + " " + session.Room?.DisplayName).Trim());
        Line($"开始：{session.StartTime:yyyy-MM-dd HH:mm}");
        Line($"结束：{session.EndTime ?? DateTime.Now:yyyy-MM-dd HH:mm}");
        Line("--------------------------------");
        foreach (var p in session.Products)
            Line($"{p.ProductName}  ¥{p.UnitPrice:0.##} × {p.Quantity} = ¥{p.Subtotal:0.##}");
        Line("--------------------------------");
        Line($"台费：¥{session.RoomCharge:0.##}");
        Line($"商品：¥{session.ProductTotal:0.##}");
        // discount is a multiplier: room 80 plus goods 20 at 0.9 prints a discount of 10, and the
        // 0.## format drops trailing zeros.
        Line($"折扣：-¥{Math.Round((session.RoomCharge + session.ProductTotal) * (1m - discount), 2):0.##}");
        Line($"调整：-¥{adjustment:0.##}");
        Line($"合计：¥{total:0.##}");

        dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "收据");
    }
}
