using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// One line of the bill being built. Qty, rate and discount write through to the cart line and
/// recalculate the bill; brand, model, variant, hsn and the numbers are set once when the line is made.
/// </summary>
public sealed partial class BillLine:ObservableObject{
    private readonly BillingViewModel _screen;
    private readonly CartLine _line;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailLine),nameof(TaxAndDetail))]
    private string typedNumber;
    [ObservableProperty]
    private string amount;

    public BillLine(BillingViewModel screen,CartLine line){
        _screen=screen;
        _line=line;
        Brand="";
        Model="";
        Variant="";
        Hsn="";
        TaxLabel="";
        Warranty="";
        NumberLabel="IMEI no.";
        Imei1="";
        Imei2="";
        UnitId="";
        typedNumber="";
        amount="";
    }

    public string Brand{get;init;}

    public string Model{get;init;}

    public string Variant{get;init;}

    public string Hsn{get;init;}

    public string TaxLabel{get;init;}

    /// <summary>
    /// The separator is added only when there is a tax label, so an empty label leaves the detail
    /// text with no leading " · ".
    /// </summary>
    public string TaxPrefix=>TaxLabel.Length>0 ? TaxLabel+" · " : "";

    public string TaxAndDetail=>TaxPrefix+DetailLine;

    public string Warranty{get;init;}

    public bool Tracked{get;init;}

    public string NumberLabel{get;init;}

    public string Imei1{get;init;}

    public string Imei2{get;init;}

    public string UnitId{get;init;}

    public bool NeedsNumber{get;init;}

    /// <summary>
    /// Trailing dots, spaces and colons are trimmed, so "IMEI no." reads "Type the IMEI no off the
    /// box".
    /// </summary>
    public string NumberPrompt=>"Type the "+NumberLabel.TrimEnd('.',' ',':')+" off the box";

    /// <summary>
    /// Tracked lines keep their quantity fixed; only untracked lines let the user edit it.
    /// </summary>
    public bool QtyEditable=>!Tracked;

    /// <summary>
    /// Parts are joined with " · ". Tracked lines with a first number show it; untracked lines that
    /// need one show the typed number or "Number pending".
    /// </summary>
    public string DetailLine{
        get{
            List<string> parts=new();
            bool cloud=Edition.IsCloud;
            // In the cloud edition a variant of just "—" is left out, as is a warranty starting
            // with "0 ", and a line left with no parts and not tracked reads "Qty item".
            if(Variant.Trim().Length>0&&(!cloud||Variant.Trim()!="—")){
                parts.Add(Variant.Trim());
            }

            if(Tracked&&Imei1.Trim().Length>0){
                parts.Add(NumberLabel.TrimEnd('.',' ',':')+" "+Imei1.Trim());
                if(Imei2.Trim().Length>0){
                    parts.Add(Imei2.Trim());
                }
            }else if(NeedsNumber){
                parts.Add(TypedNumber.Trim().Length>0 ? NumberLabel.TrimEnd('.',' ',':')+" "+TypedNumber.Trim() : "Number pending");
            }
            if(Warranty.Trim().Length>0&&(!cloud||!Warranty.Trim().StartsWith("0 "))){
                parts.Add(Warranty.Trim());
            }
            if(cloud&&parts.Count==0&&!Tracked){
                parts.Add("Qty item");
            }

            return string.Join(" · ",parts);
        }
    }

    /// <summary>
    /// Qty is floored at 1, so typing 0 or a negative keeps one unit on the line; removing a line
    /// has to happen elsewhere. Each set recalculates the whole bill at once.
    /// </summary>
    public int Qty{get=>_line.Qty;set{_line.Qty=Math.Max(1,value);_screen.Recalc();}}

    /// <summary>
    /// Rate and discount are floored at 0 and recalculate the bill on every set, so a binding that
    /// updates per keystroke recalculates per keystroke.
    /// </summary>
    public double Rate{get=>_line.Rate;set{_line.Rate=Math.Max(0,value);_screen.Recalc();}}

    /// <summary>
    /// The discount goes through the cart rules, which hold it under the cashier's cap, so the
    /// box is told to read back what was kept.
    /// </summary>
    public double Disc{get=>_line.Disc;set{_screen.SetDiscount(_line,value);OnPropertyChanged();}}
}

/// <summary>
/// One row of the picker catalogue. Every change of Qty is reported back to the billing screen.
/// </summary>
public sealed partial class CatalogueRow:ObservableObject{
    private readonly BillingViewModel _screen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QtyText),nameof(CanTakeOne),nameof(Picked))]
    private int qty;

    public CatalogueRow(BillingViewModel screen){
        _screen=screen;
        ItemId="";
        Name="";
        Sub="";
        TrackingLabel="";
        Have="";
        Rate="";
    }

    public string ItemId{get;init;}

    public string Name{get;init;}

    public string Sub{get;init;}

    public string TrackingLabel{get;init;}

    public string Have{get;init;}

    public bool RunningLow{get;init;}

    public string Rate{get;init;}

    public bool OutOfStock{get;init;}

    public bool InStock=>!OutOfStock;

    public bool Picked=>Qty>0;

    /// <summary>
    /// Same test as Picked: taking one off is offered only while at least one is picked.
    /// </summary>
    public bool CanTakeOne=>Qty>0;

    public string QtyText{
        get=>Qty>0 ? Qty.ToString() : "";
        // Text that does not parse as a number sets Qty to 0, and negatives become 0, so the row
        // then counts as not picked.
        set=>Qty=int.TryParse(value,out int n) ? Math.Max(0,n) : 0;
    }

    /// <summary>
    /// Every change, including back to 0, is passed to the screen with the row's item id.
    /// </summary>
    partial void OnQtyChanged(int value){
        _screen.PickedChanged(ItemId,value);
    }

    [RelayCommand]
    public void More(){
        Qty++;
    }

    [RelayCommand]
    public void Fewer(){
        Qty=Math.Max(0,Qty-1);
    }
}

/// <summary>
/// One unit shown on the swap list; <see cref="IsCurrent"/> marks the unit being swapped out.
/// </summary>
public sealed class SwapRow{
    public bool HasAge=>Age.Length>0;

    public string AgeSuffix=>HasAge ? " · "+Age : "";

    public bool HasBadge=>Badge.Length>0;

    /// <summary>
    /// Only the exact text "New" counts; case and spaces matter.
    /// </summary>
    public bool BadgeIsNew=>Badge=="New";

    public bool IsCurrent{get;init;}

    public string Index{get;init;}=string.Empty;

    public string UnitId{get;init;}=string.Empty;

    public string Number{get;init;}=string.Empty;

    public string Since{get;init;}=string.Empty;

    public string ButtonLabel{get;init;}=string.Empty;

    public string NumberHead{get;init;}=string.Empty;

    public string NumberTail{get;init;}=string.Empty;

    public string Age{get;init;}=string.Empty;

    public string Badge{get;init;}=string.Empty;
}

/// <summary>
/// One brand chip: the brand's name, its label as shown, a count, and whether <see cref="IsOn"/> is set.
/// </summary>
public sealed class BrandChip{
    public BrandChip(string brand,string label,int count,bool isOn){
        Brand=brand;
        Label=label;
        // The count is turned to text once here, so the chip never changes after it is made.
        Count=count.ToString();
        IsOn=isOn;
    }

    public string Brand{get;}

    public string Label{get;}

    public string Count{get;}

    public bool IsOn{get;}
}

public sealed class BelowMinRow{
    public string Name{get;init;}=string.Empty;

    public string Minimum{get;init;}=string.Empty;

    public string Charged{get;init;}=string.Empty;
}
