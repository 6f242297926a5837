using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaLor.Shop.UI.Views;

/// <summary>One toggle in a strip of reason chips.</summary>
public sealed partial class ReasonChip : ObservableObject
{
    public ReasonChip(string text) => Text = text;

    public string Text { get; }

    /// <summary>
    /// Generated IsOn raises change notification, so a chip strip bound to it repaints on toggle.
    /// </summary>
    [ObservableProperty]
    private bool isOn;
}
