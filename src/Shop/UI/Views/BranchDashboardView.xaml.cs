using System.Windows.Controls;
using TellaLor.Shop.Card;
using TellaLor.Shop.Catalog;
using TellaLor.Shop.Data;
using TellaLor.Shop.Model;
using TellaLor.Shop.Print;
using TellaLor.Shop.UI.ViewModels;
using Microsoft.Data.Sqlite;

namespace TellaLor.Shop.UI.Views;

public partial class BranchDashboardView:UserControl{
    /// <summary>
    /// The view has no code of its own beyond loading its markup.
    /// </summary>
    public BranchDashboardView(){
        InitializeComponent();
    }
}
