/*
 * Row types here hold every value as ready-made text, plus two computed flags, so no arithmetic or
 * formatting happens in them. The user control's code-behind only loads its XAML layout. Nothing
 * in this file fills these rows or links them to the control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;

public sealed class RateRow
{
    /// <summary>
    /// Every string property defaults to an empty string, so an unset value reads as empty text
    /// rather than null.
    /// </summary>
    public string Rate { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Cgst { get; init; } = "";
    public string Sgst { get; init; } = "";
    public string Igst { get; init; } = "";
    public string Total { get; init; } = "";
}

public sealed class RegisterRow
{
    public string Index { get; init; } = "";
    public string No { get; init; } = "";
    public string Date { get; init; } = "";
    public string Party { get; init; } = "";
    public string Who { get; init; } = "";
    public string Count { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Tax { get; init; } = "";
    public string Freight { get; init; } = "";
    public string Total { get; init; } = "";
    public string Due { get; init; } = "";
    public bool Owing { get; init; }
    public bool Detailed { get; init; }
    /// <summary>
    /// Starts as an empty list so AnyGoods can read Count without a null check when no goods are
    /// supplied.
    /// </summary>
    public List<RegisterGoods> Goods { get; init; } = new();
    /// <summary>
    /// True only when both conditions hold. For example, Detailed false with three goods gives
    /// false, and Detailed true with zero goods also gives false.
    /// </summary>
    public bool AnyGoods => Detailed && Goods.Count > 0;
    public string Key { get; init; } = "";
}

public sealed class RegisterGoods
{
    public string Name { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Numbers { get; init; } = "";
    /// <summary>
    /// With the empty-string default this is false until Numbers is set to non-empty text. For
    /// example, "" gives false and "A1" gives true.
    /// </summary>
    public bool HasNumbers => Numbers.Length > 0;
}

public sealed class ProfitRow
{
    public string No { get; init; } = "";
    public string Date { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Cost { get; init; } = "";
    public string Made { get; init; } = "";
    public string Margin { get; init; } = "";
}

public sealed class DailyProfitRow
{
    public string Date { get; init; } = "";
    public string Bills { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Cost { get; init; } = "";
    public string Made { get; init; } = "";
    public string Margin { get; init; } = "";
}

public sealed class AgeingUnitRow
{
    public string Name { get; init; } = "";
    public string Number { get; init; } = "";
    public string InDate { get; init; } = "";
    public string Cost { get; init; } = "";
}

public sealed class LowStockRow
{
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string Have { get; init; } = "";
    public string Need { get; init; } = "";
    public string Short { get; init; } = "";
}

public partial class SaleReturnView : UserControl
{
    public SaleReturnView()
    {
        // Loads the XAML-defined content, and must run before any named element of the control is
        // used.
        InitializeComponent();
    }
}
