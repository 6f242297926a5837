using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;
public partial class StockView : UserControl { public StockView() => InitializeComponent(); }
