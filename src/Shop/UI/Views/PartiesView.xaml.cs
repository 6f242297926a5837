/*
 * Prints a statement of account from the parties view: the handler takes the statement document
 * from the view model, closes the statement, binds a new sheet to it and prints, discarding any
 * print exception.
 */
using TellaLor.Shop.UI.Print;

namespace TellaLor.Shop.UI.Views;

public sealed class ItemUnitRow
{
    public string Index { get; init; } = "";
    public string Number { get; init; } = "";
    public string CameIn { get; init; } = "";
    public string Cost { get; init; } = "";
}

public partial class PartiesView : System.Windows.Controls.UserControl
{
    public PartiesView()
    {
        InitializeComponent();
    }


    private void OnPrintStatement(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not PartiesViewModel vm) return;

        var doc = vm.StatementForPrint();
        // With no document, the statement stays open and nothing prints.
        if (doc is null) return;

        // The statement closes before printing, so a failed print still leaves it closed.
        vm.CloseStatement();

        var sheet = new StatementSheet { DataContext = doc };
        try
        {
            PrintService.Print(sheet, "Statement of account", 1);
        }
        catch { }
    }
}
