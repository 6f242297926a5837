/*
 * Backs the settings screen's server panel and the shop's own details. RefreshCloud reads one
 * snapshot from Cloud and turns it into the status, sync, error and numbering texts. Putting a
 * backup back takes two steps: AskCloudRestore holds the chosen row in CloudRestoreAsk, then
 * ConfirmCloudRestore restores it and refreshes the texts. LoadCloudCopies and ConfirmCloudRestore
 * share CloudBusy, so neither starts while the other is running.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using TellaLor.Shop.Models;
using TellaLor.Cloud;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

// The shop itself: who it is to the buyer, and the numbers on its bills.

namespace TellaLor.Shop.UI.Views;

public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    [ObservableProperty]
    public partial string CloudLastError { get; set; }

    [ObservableProperty]
    public partial bool CloudConnected { get; set; }

    [ObservableProperty]
    public partial string CloudNumbering { get; set; }

    /// <summary>
    /// Any text at all in CloudLastError counts as an error.
    /// </summary>
    public bool CloudHasError => CloudLastError.Length > 0;
    public bool MayRestoreCloudCopy => MayEdit && MayImport;
    public ObservableCollection<CloudCopyRow> CloudCopies { get; } = [];
    /// <summary>
    /// The collection does not raise this by itself, so LoadCloudCopies raises it after filling the
    /// list.
    /// </summary>
    public bool NoCloudCopies => CloudCopies.Count == 0;

    // Which copy is waiting for the restore to be confirmed.
    [ObservableProperty]
    public partial CloudCopyRow CloudRestoreAsk { get; set; }

    public bool CloudRestoreAsking => CloudRestoreAsk != null;

    /// <summary>
    /// Every label comes from the one snapshot, so the texts cannot disagree with each other.
    /// </summary>
    public void RefreshCloud()
    {
        var now = Cloud.Now();
        CloudConnected = now.HasKey && now.Joined;
        // The checks run in order. With a key, an unfinished restore and Joined all true,
        // CloudConnected is true but the title still says the restore is not finished.
        CloudTitle = !now.HasKey ? "Not connected to the server"
            : now.RestoreUnfinished ? "Bringing the shop down from the server - not finished"
            : now.Joined ? "Connected to the server"
            : "Connecting to the server";
        // The invariant culture keeps the month name the same whatever the computer's language
        // settings are.
        CloudLastSync = now.LastSyncAt is DateTime at
            ? "Books on this computer last brought up to date "
                + at.ToLocalTime().ToString("d MMM, HH:mm", CultureInfo.InvariantCulture)
            : "Not brought down from the server yet";
        // An unanswered save takes the place of whatever LastError says.
        CloudLastError = now.Unsure
            ? "A save's answer never came back. Nothing more is saved until it is checked, the moment the internet is back."
            : now.LastError;
        // The series lead is shown only once the shop has joined.
        CloudNumbering = now.Joined
            ? "Bills here are numbered by the server in this branch's series (" + BillingService.SeriesLead(_data)
                + "…), one after another across every device."
            : "";
    }

    [RelayCommand]
    public async Task LoadCloudCopies()
    {
        // Returns quietly while a load or a restore is running, rather than queueing another.
        if (CloudBusy)
        {
            return;
        }
        CloudBusy = true;
        try
        {
            var got = await Cloud.CopiesAsync();
            // The list is cleared only after the fetch returns, so a failed fetch leaves the old
            // rows on screen.
            CloudCopies.Clear();
            foreach (var one in got)
            {
                CloudCopies.Add(new CloudCopyRow(one));
            }
            OnPropertyChanged(nameof(NoCloudCopies));
        }
        catch (ElecCloudException e)
        {
            // Only this exception type becomes a toast; any other is not caught here.
            _say(e.Message, ToastKind.Bad);
        }
        finally
        {
            CloudBusy = false;
        }
    }

    [RelayCommand]
    public void AskCloudRestore(CloudCopyRow row)
    {
        // The permission is checked here and again on confirm, since it may change while the
        // question is open.
        if (!MayRestoreCloudCopy)
        {
            _say(StaffGate.Refusal(_user, "put a backup back"), ToastKind.Bad);
        }
        else
        {
            CloudRestoreAsk = row;
        }
    }

    [RelayCommand]
    public void CancelCloudRestore()
    {
        CloudRestoreAsk = null;
    }

    [RelayCommand]
    public async Task ConfirmCloudRestore()
    {
        // The row is taken before the await, so the same copy is restored even if the ask changes
        // meanwhile.
        var row = CloudRestoreAsk;
        if (row == null || CloudBusy)
        {
            return;
        }
        if (!MayRestoreCloudCopy)
        {
            _say(StaffGate.Refusal(_user, "put a backup back"), ToastKind.Bad);
        }
        else
        {
            CloudBusy = true;
            try
            {
                var done = await Cloud.RestoreCopyAsync(row.Id);
                _say(done.Message, done.Ok ? ToastKind.Good : ToastKind.Bad);
                // The ask closes even when the server reports failure. If RestoreCopyAsync throws,
                // this line is skipped and the ask stays open.
                CloudRestoreAsk = null;
            }
            finally
            {
                CloudBusy = false;
                // This runs whether or not the restore threw, so the title can show an unfinished
                // restore.
                RefreshCloud();
            }
        }
    }

    [ObservableProperty]
    public partial string Name { get; set; }

    [ObservableProperty]
    public partial string Legal { get; set; }

    [ObservableProperty]
    public partial string Tagline { get; set; }

    [ObservableProperty]
    public partial string Address { get; set; }

    [ObservableProperty]
    public partial string City { get; set; }

    [ObservableProperty]
    public partial string Pin { get; set; }

    [ObservableProperty]
    public partial string District { get; set; }

    [ObservableProperty]
    public partial string State { get; set; }

    [ObservableProperty]
    public partial string StateCode { get; set; }

    [ObservableProperty]
    public partial string Gstin { get; set; }

    [ObservableProperty]
    public partial string Pan { get; set; }

    [ObservableProperty]
    public partial string Mobile { get; set; }

    [ObservableProperty]
    public partial string Email { get; set; }

    [ObservableProperty]
    public partial string Jurisdiction { get; set; }

    [ObservableProperty]
    public partial string Bank { get; set; }

    [ObservableProperty]
    public partial string AcNo { get; set; }

    [ObservableProperty]
    public partial string Ifsc { get; set; }

    [ObservableProperty]
    public partial string Upi { get; set; }

    [ObservableProperty]
    public partial string Terms { get; set; }

    [ObservableProperty]
    public partial string Declaration { get; set; }

    [ObservableProperty]
    public partial string ShopName { get; set; }

    [ObservableProperty]
    public partial string Series { get; set; }

    [ObservableProperty]
    public partial string NumberFrom { get; set; }

    // Says in plain sight where the bill counter is about to begin.
    public string NumberFromNote
    {
        get
        {
            // A null start means the typed number does not parse into a prefix and a counter.
            var start = BillingService.Start(NumberFrom);
            if (start == null)
            {
                return "Type the next bill number in full, ending in digits - 56, or BM/2026-26/56.";
            }
            // The counter keeps its width: with Prefix "A/", Next 56 and Pad 3, the format "000"
            // gives "A/056", then "A/057".
            var pad = new string('0', start.Value.Pad);
            return $"Next bill: {start.Value.Prefix}{start.Value.Next.ToString(pad)}, " +
                   $"then {start.Value.Prefix}{(start.Value.Next + 1).ToString(pad)}.";
        }
    }

    /// <summary>
    /// These start at 2 copies and 14 days until other values are set.
    /// </summary>
    [ObservableProperty]
    public partial int Copies { get; set; } = 2;

    [ObservableProperty]
    public partial bool RoundOff { get; set; }

    [ObservableProperty]
    public partial int BackdateDays { get; set; } = 14;

    // Whether a bill may take more of a line off the shelf than the shelf holds.
    [ObservableProperty]
    public partial bool NegativeStock { get; set; }
}
