/*
 * Defines the display rows that the settings view model exposes for brands, finance options and
 * godowns, plus a Choice type that matches stored text to an option. Row values are set only at
 * initialisation, while their computed properties work out brushes, logo images and labels again
 * on each read. Choice matches on its id or any alias.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TellaLor.Shop.UI.Print;

namespace TellaLor.Shop.UI.Views;

public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    public sealed partial class BrandRow
    {
        public string Brand { get; init; } = "";
        public string Logo  { get; init; } = "";
        public Brush  Wash => PrintDoc.WashFor(Brand);
        /// <summary>
        /// Logo is trimmed first, so a logo of only spaces gives HasLogo false and NoLogo true.
        /// </summary>
        public bool HasLogo => Logo.Trim().Length > 0;
        public bool NoLogo  => !HasLogo;
        public ImageSource LogoImage => Images.FromBase64(Logo);
    }
    public sealed class FinanceRow
    {
        public string Id       { get; init; } = "";
        public string Name     { get; init; } = "";
        public string Tenures  { get; init; } = "";
        public string Mdr      { get; init; } = "";
        public string Settles  { get; init; } = "";
        public string Logo     { get; init; } = "";

        public bool HasLogo => Logo.Trim().Length > 0;
        public ImageSource LogoImage => Images.FromBase64(Logo);
    }
    public sealed class GodownRow
    {
        public string Id       { get; init; } = "";
        public string Name     { get; init; } = "";
        public string Address  { get; init; } = "";
        public bool   IsMain   { get; init; }
        public bool   Active   { get; init; }
        public string ActiveLabel => Active ? "Active" : "Inactive";
    }
}

// One option the operator can pick: the value that is stored, and the other values it also matches.
public sealed class Choice
{
    private readonly string[] aliases;
    public Choice(string id, string label, params string[] also)
    {
        // With no extra arguments this array is empty, so Is matches on Id alone.
        aliases = also;
        Id = id;
        Label = label;
    }

    public string Id { get; }        // what we save
    public string Label { get; }     // what the operator sees

    /// <summary>
    /// Stored must not be null; for example, Choice("cash", "Cash", "COD") matches " cod " after
    /// trimming, with case ignored.
    /// </summary>
    public bool Is(string stored) =>
        string.Equals(Id, stored.Trim(), StringComparison.OrdinalIgnoreCase)
        || aliases.Any(a => string.Equals(a, stored.Trim(), StringComparison.OrdinalIgnoreCase));
}
