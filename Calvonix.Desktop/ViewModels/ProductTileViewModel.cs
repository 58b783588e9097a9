/*
 * Wraps one Product as a tile, exposing display text, a stock badge colour and a command that
 * passes the wrapped product to the callback given at construction. IsHighlighted is the only
 * observable property; the others read from the product on each get.
 */
using System; using CommunityToolkit.Mvvm.Input; using Calvonix.Core.Models;

namespace Calvonix.Desktop.ViewModels

{ public partial class ProductTileViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject

{ private readonly Action<Product> _onAdd; private readonly Product _p;
public string Name => _p.Name; public decimal Price => _p.Price;
/// <summary>
/// For example, a price of 12.50 shows as ¥12.5.
/// </summary>
public string PriceDisplay => _p.IsManualEntry ? "手动输入" : $"¥{_p.Price:0.##}";
public bool IsManualEntry => _p.IsManualEntry;
public int OriginalIndex { get; set; }
[CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool isHighlighted;
public ProductTileViewModel(Product p, Action<Product> onAdd)
{ 
    _p = p; _onAdd = onAdd; 
} 
/// <summary>
/// RelayCommand generates an AddCommand for this method.
/// </summary>
[RelayCommand] void Add() => _onAdd(_p); 
public bool ShowStockBadge => _p.TrackInventory;
public int StockQuantity => _p.StockQuantity;
public System.Windows.Media.Brush StockBadgeBrush
{
  get
  {
    if (!_p.TrackInventory) return System.Windows.Media.Brushes.Transparent;
    // Out of stock is checked first, so it takes precedence over the low-stock threshold.
    if (_p.StockQuantity <= 0) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(198,40,40)); 
    // The threshold is inclusive: with a threshold of 5, a stock of 5 gets this brush and 6 falls
    // through.
    if (_p.LowStockThreshold.HasValue && _p.StockQuantity <= _p.LowStockThreshold.Value)
      return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(249,168,37));
    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46,125,50));
  }
    } } }
