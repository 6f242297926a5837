/*
 * Code-behind for a user control that only loads its markup-defined layout and adds no behaviour.
 */
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace TellaLor.Shop.UI.Views;

public partial class BranchDashboardView:UserControl{
    public BranchDashboardView(){
        InitializeComponent();
    }
}
