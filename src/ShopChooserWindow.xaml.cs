using System.IO;
using System.Windows;
using TellaLor.Data;
using Microsoft.Win32;

namespace TellaLor;

public partial class ShopChooserWindow : System.Windows.Window
{
    /// <summary>The folder chosen, or empty when Cancel was pressed.</summary>
    public string ChosenFolder { get; private set; } = "";

    public ShopChooserWindow()
    {
        InitializeComponent();
        WhereNewShopsGo.Text = "New shops are offered in: " + PortablePaths.NewShopsFolder;

        var here = PortablePaths.BooksFolder;
        // The open shop is marked in the list and its Open button is turned off.
        ShopList.ItemsSource = KnownShops.All
            .Select(shop => new Row(shop, KnownShops.SameFolder(shop.Folder, here)))
            .ToList();
    }

    private void OpenThisShop(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button { Tag: string folder }) Choose(folder);
    }

    private void ChooseFolder(object sender, RoutedEventArgs e)
    {
        // The dialog opens where new shops are offered, so that folder is
        // made first where it can be.
        try { Directory.CreateDirectory(PortablePaths.NewShopsFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Windows' own folder picker rather than one drawn here: it is the same
        // dialog every other program opens, and the user can create a new
        // folder in it.
        OpenFolderDialog dialog = new()
        {
            Title = "Choose the folder for this shop's books",
            InitialDirectory = PortablePaths.NewShopsFolder,
            Multiselect = false,
        };

        if (dialog.ShowDialog(this) != true) return;
        Choose(dialog.FolderName);
    }

    private void Choose(string folder)
    {
        Problem.Visibility = Visibility.Collapsed;

        // Choosing the shop already open changes nothing.
        if (KnownShops.SameFolder(folder, PortablePaths.BooksFolder))
        { DialogResult = false; return; }

        // A non-null reason keeps the window open and shows that reason, so the user can pick
        // again.
        var problem = KnownShops.WhyNot(folder);
        if (problem is not null)
        {
            Problem.Text = problem;
            Problem.Visibility = Visibility.Visible;
            return;
        }

        ChosenFolder = folder;
        DialogResult = true;
    }

    private void Cancel(object sender, RoutedEventArgs e) => DialogResult = false;

    // Public, because the list's bindings read its properties.
    public sealed record Row(KnownShop Shop, bool IsHere)
    {
        public string Name => Shop.Name;
        public string Folder => Shop.Folder;
        public bool IsOpen => IsHere;
        public bool CanOpen => !IsHere;
    }
}
