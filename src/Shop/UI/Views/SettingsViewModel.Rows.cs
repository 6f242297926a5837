/*
 * Nested row and tick types that the settings view model binds its lists to. Most are fixed
 * records of an id plus display text, built once by the caller. The ObservableObject ones add a
 * toolkit-generated IsOn or On flag so the view can tick or highlight an item and raise change
 * notices. SettingTab also has an observable Label. Display strings are worked out in constructors
 * or read-only properties, so the view binds to them as they are.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TellaLor.Cloud;
using TellaLor.Shop.Models;
using TellaLor.Shop.UI.Print;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaLor.Shop.UI.Views;

public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    public sealed partial class PermissionTick : ObservableObject
    {
        public PermissionTick(string key)
        {
            Key = key;
            // Title is looked up once here, so a later change in what Permissions.Title returns
            // does not reach an existing tick.
            Title = Permissions.Title(key);
        }

        public string Key { get; }
        public string Title { get; }

        /// <summary>
        /// The toolkit turns this field into a public On property that raises PropertyChanged when
        /// it is set to a new value.
        /// </summary>
        [ObservableProperty]
        private bool on;
    }

    public sealed partial class BranchTick : ObservableObject
    {
        public BranchTick(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        [ObservableProperty]
        private bool on;
    }

    public sealed class BranchRow
    {
        public bool HasPhone { get; init; }
        public bool Active { get; init; }
        public string ActiveLabel => Active ? "Active" : "Inactive";
        public bool IsMain { get; init; }
        /// <summary>
        /// Address and Code default to empty, so these checks and CodeLabel work on rows that never
        /// set them.
        /// </summary>
        public bool HasAddress => Address.Length > 0;
        public bool HasCode => Code.Length > 0;
        /// <summary>
        /// An empty Code shows "Shop's own", and a code such as "B2" shows as "B2".
        /// </summary>
        public string CodeLabel => Code.Length > 0 ? Code : "Shop's own";
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Code { get; init; } = "";
        public string Address { get; init; } = "";
        public string Gstin { get; init; } = "";
        public string Phone { get; init; } = "";
        public string Sub { get; init; } = "";
    }

    public sealed class CloudCopyRow
    {
        internal CloudCopyRow(ElecCloudClient.CopyInfo copy)
        {
            Id = copy.Id;
            // The time is made local first, then formatted with the invariant culture, so day and
            // month names stay in English whatever the user's culture is.
            When = copy.TakenAt.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
            // Any kind other than the two named ones is shown as a daily copy; N0 adds group
            // separators and no decimals, so 12345 rows reads "12,345" in English cultures.
            What = copy.Kind switch
            {
                "before-restore" => $"Taken before a restore · {copy.Rows:N0} rows",
                "console" => $"Taken by Valvidor support · {copy.Rows:N0} rows",
                _ => $"Daily copy · {copy.Rows:N0} rows",
            };
        }

        public Guid Id { get; }
        public string When { get; }
        public string What { get; }
    }

    public sealed partial class SettingTab : ObservableObject
    {
        public SettingTab(string id, string label)
        {
            Id = id;
            // Setting the backing field directly skips the change notice while the object is still
            // being built.
            this.label = label;
        }

        public string Id { get; }

        [ObservableProperty]
        private string label;

        [ObservableProperty]
        private bool isOn;
    }

    public sealed partial class Palette : ObservableObject
    {
        public Palette(string name, string primary, string accent, string what)
        {
            Name = name;
            Primary = primary;
            Accent = accent;
            What = what;
        }

        public string Name { get; }
        public string Primary { get; }
        public string Accent { get; }
        public string What { get; }

        [ObservableProperty]
        private bool isOn;
    }

    public sealed partial class DesignCard : ObservableObject
    {
        public DesignCard(InvoiceDesign design, FrameworkElement page)
        {
            Id = design.Id;
            Name = design.Name;
            What = design.What;
            Page = page;
        }

        public string Id { get; }
        public string Name { get; }
        public string What { get; }
        public FrameworkElement Page { get; }

        [ObservableProperty]
        private bool isOn;
    }

    public sealed partial class BrandRow
    {
        public bool OnBill { get; init; }
        public bool OffBill => !OnBill;
        public string BillLabel => OnBill ? "On the bill" : "Hidden";
        /// <summary>
        /// Ink is worked out again from Brand on every read.
        /// </summary>
        public Brush Ink => PrintDoc.InkFor(Brand);
    }
}
