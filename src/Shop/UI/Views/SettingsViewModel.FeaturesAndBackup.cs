using System.Collections.ObjectModel;
using System.Windows;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace TellaLor.Shop.UI.Views;

/// <summary>The backstage — everything about the shop that the till does not need for the sale in hand; and
/// it is also where a safety copy of the shop's year is put back.</summary>
public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    [ObservableProperty] private double cashierDiscountMax;
    [ObservableProperty] private bool lineDiscount, billDiscount, showOtherCharges, showCopyToPrint, showCustomerDues;
    [ObservableProperty] private bool imei, serial, multiGodown, multiBranch;
    public bool BranchModuleAvailable => true;
    /// <summary>
    /// Changing emi also raises FinanceOff, so views bound to it refresh together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FinanceOff))] private bool emi;
    [ObservableProperty] private bool exchange, credit, cheque;
    [ObservableProperty] private bool markDamaged, salesperson;
    [ObservableProperty] private bool saleReturn, reports;

    // ------------------------------------------------------------------ backup ---

    /// <summary>Backups are taken from here, on the shop's own rule — there is no time service to do it.</summary>
    [ObservableProperty] private bool backupAuto;
    /// <summary>
    /// Kept as text in HH:mm form; the default runs the daily copy at 22:00.
    /// </summary>
    [ObservableProperty] private string backupTime = "22:00";
    [ObservableProperty] private int backupKeepDays;
    /// <summary>Two boxes on the Storage card: where the copies go, and where an off-site copy goes.</summary>
    [ObservableProperty] private string backupPath;
    [ObservableProperty] private string backupCloudFolder;
    /// <summary>One line under the boxes: when the last copy ran and what is in the folder,
    /// so nobody has to open the folder to know the thing is working.</summary>
    public string BackupLastLine
    {
        get
        {
            // Settings may be null, and then the line reads as if no backup was ever taken.
            var last = BackupService.Parse(_data.Settings?.Backup.LastAt);
            if (last is null) return "No backup has been taken yet.";
            // The count is of files in the saved path, not the box being typed in, so it moves
            // only after Save.
            var kept = BackupService.Kept(_data.Settings?.Backup.Path).Count;
            return $"Last copy: {last:d MMM yyyy, HH:mm} · {kept} kept in the folder below.";
        }
    }

    /// <summary>Looks for a Google Drive or OneDrive folder and puts the Backup card
    /// at it, so nobody has to find the folder or type one out. It only fills the box;
    /// the normal Save makes it real.</summary>
    [RelayCommand]
    public void FindCloudFolder()
    {
        var found = BackupService.FindCloudFolder();
        if (found is null)
        {
            _say("No Google Drive or OneDrive folder found on this computer. " +
                 "Install Google Drive for desktop, then press this again.", ToastKind.Warn);
            return;
        }
        // Only the box is filled here; nothing is written until Save Backup Settings runs.
        BackupCloudFolder = System.IO.Path.Combine(found, "Valvidor Backups");
        _say($"Found {found}. Press Save Backup Settings to keep it.", ToastKind.Good);
    }

    // ------------------------------------------------------------------ restore ---

    /// <summary>Putting a copy back replaces the year, so it is not on the card — it opens its own window,
    /// which names the copy it will use.</summary>
    public ObservableCollection<BackupFile> Restorable { get; } = [];

    [ObservableProperty] private bool restoreOpen;
    [ObservableProperty] private BackupFile restoreChosen;
    public bool RestoreNothing => Restorable.Count == 0;

    [RelayCommand]
    public void OpenRestore()
    {
        // Listing the kept copies is gated the same way as the restore itself, so a user who may
        // not import never sees what could be put back.
        if (!MayImport) { _say(StaffGate.Refusal(_user, "bring data into the shop"), ToastKind.Bad); return; }

        // The list is rebuilt on every open, so copies added or removed since the last open show
        // up; files Describe cannot read are left out.
        Restorable.Clear();
        foreach (var path in BackupService.Kept(BackupPath))
        {
            var b = BackupService.Describe(path);
            if (b != null) Restorable.Add(b);
        }
        // The first listed copy is preselected; on an empty list this is null, and the restore
        // refuses until one is chosen.
        RestoreChosen = Restorable.FirstOrDefault();
        // RestoreNothing is computed from the collection, so it has to be raised by hand after
        // each change to the list.
        OnPropertyChanged(nameof(RestoreNothing));
        RestoreOpen = true;
    }

    [RelayCommand] public void CloseRestore() => RestoreOpen = false;

    /// <summary>Puts back a copy that is kept somewhere else entirely — another
    /// machine's, or a USB stick's — so a backup can leave the shop and still be
    /// used.</summary>
    [RelayCommand]
    public void ChooseBackupFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose a backup to put back",
            Filter = "Valvidor backup|*.sqlite|All files|*.*",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog() != true) return;

        var b = BackupService.Describe(dlg.FileName);
        if (b == null) { _say("That file could not be read as a Valvidor shop.", ToastKind.Bad); return; }
        // It goes to the front of the list and becomes the chosen one.
        Restorable.Insert(0, b);
        // A copy picked from disk goes in front of the kept ones and becomes the choice, so
        // Restore uses it without a second pick.
        RestoreChosen = b;
        OnPropertyChanged(nameof(RestoreNothing));
    }

    [RelayCommand]
    public void RestoreChosenBackup()
    {
        if (!MayImport) { _say(StaffGate.Refusal(_user, "bring data into the shop"), ToastKind.Bad); return; }
        if (RestoreChosen == null) { _say("Choose which backup to put back", ToastKind.Bad); return; }
        // The restore and backup actions come from the main window; without them this view can
        // only say so and stop.
        if (_restore == null) { _say("Restore runs from the main window; reopen the program and try again", ToastKind.Bad); return; }

        // The restore window closes only when the restore reports success, so a failed restore
        // leaves the chosen copy on screen to try again.
        if (_restore(RestoreChosen.Path)) RestoreOpen = false;
    }

    /// <summary>Takes a copy now, on the button.</summary>
    [RelayCommand]
    public void BackupNow()
    {
        // Save runs first so a path or switch typed but not yet saved is the one the backup uses;
        // without it the copy would follow the old stored settings.
        Save();   // the path and the switch being read may be newly typed
        if (_backupNow == null) { _say("Backups run from the main window; reopen the program and try again", ToastKind.Bad); return; }
        _backupNow();
        // The line is recomputed only when asked, so it is raised after the copy to show the new
        // time and count.
        OnPropertyChanged(nameof(BackupLastLine));
    }

    // ------------------------------------------------------------------ import everything ---
    // The year's spreadsheet put back: a shop that lost its computer brings its data back the same way it came out.

    /// <summary>The file chosen for the import — filled by the browse button, read by the import.</summary>
    [ObservableProperty] private string importAllFile;
    [ObservableProperty] private bool importAllOpen;
    [ObservableProperty] private bool importShopDetails;

    public ObservableCollection<ShopBookSection> ImportParts { get; } = [];
    public ObservableCollection<ParseIssue> ImportFaults { get; } = [];
    public ObservableCollection<string> ImportNotes { get; } = [];
    public bool AnyImportParts => ImportParts.Count > 0;
    public bool AnyImportFaults => ImportFaults.Count > 0;
    public bool AnyImportNotes => ImportNotes.Count > 0;
    public string ImportAllSummary { get; private set; }

    /// <summary>The import runs only when the read found something and the user may edit.</summary>
    public bool MayImportAll => MayEdit && _read is { Anything: true };
    /// <summary>
    /// Before any read the label is generic; after one it counts added plus changed rows, so 3
    /// added and 2 changed reads "Import 5 rows".
    /// </summary>
    public string ImportAllLabel => _read is null ? "Import everything"
        : $"Import {_read.Added + _read.Changed} rows";

    /// <summary>Turning the year into one spreadsheet, and putting it back, are each allowed only to some staff.
    /// A cashier is told so at the door.</summary>
    public bool MayExport => StaffGate.MayExport(_user);
    public bool MayImport => StaffGate.MayImport(_user);

    [RelayCommand]
    public void ExportEverything()
    {
        // The refusal comes before the save dialog, so a user without export rights never picks a
        // file.
        if (!MayExport) { _say(StaffGate.Refusal(_user, "export the shop's data"), ToastKind.Bad); return; }

        var dlg = new SaveFileDialog
        {
            Title = "Save everything as one Excel file",
            Filter = "Excel workbook (*.xlsx)|*.xlsx|All files|*.*",
            FileName = ShopBook.FileName(_data),
            DefaultExt = ".xlsx",
            AddExtension = true,
        };
        // Cancelling the dialog exports nothing.
        if (dlg.ShowDialog() != true) return;
        ExportEverythingTo(dlg.FileName);
    }
}
