using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaLor.Shop.UI;

/// <summary>
/// One clickable page in the sidebar rail. Icon, Label and Shortcut are surfaced
/// from the underlying <see cref="ShopPage"/> so the row can bind them directly.
/// </summary>
public sealed partial class RailLink : RailEntry
{
    /// <summary>
    /// Icon, Label and Shortcut read through this page, so they are fixed once the link is built
    /// and raise no change notices.
    /// </summary>
    public required ShopPage Page { get; init; }
    public string Icon => Page.Icon;
    public string Label => Page.Label;
    public string? Shortcut => Page.Shortcut;

    /// <summary>
    /// Set by whoever tracks the current page; nothing in this class clears the other links.
    /// </summary>
    [ObservableProperty]
    public partial bool IsActive { get; set; }

    /// <summary>
    /// Held-bill count shown on the link. When above zero it takes the place of the shortcut badge.
    /// </summary>
    [ObservableProperty]
    public partial int HeldCount { get; set; }

    /// <summary>
    /// The badge shows the shortcut only while no bills are held; with a count of 0 and no
    /// shortcut, neither badge shows.
    /// </summary>
    public bool ShowShortcut => HeldCount == 0 && Shortcut != null;
    public bool ShowHeld => HeldCount > 0;

    /// <summary>
    /// ShowShortcut and ShowHeld are computed from HeldCount and raise no change notice of their
    /// own, so the binding would go stale without these two calls.
    /// </summary>
    partial void OnHeldCountChanged(int value)
    {
        OnPropertyChanged(nameof(ShowShortcut));
        OnPropertyChanged(nameof(ShowHeld));
    }
}
