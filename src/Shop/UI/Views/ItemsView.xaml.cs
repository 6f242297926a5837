using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.IO;

namespace TellaLor.Shop.UI.Views
{
    public class ItemsView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        internal System.Windows.Controls.TextBox BrandBox;
        internal System.Windows.Controls.TextBox CategoryBox;
        private bool _contentLoaded;

        public ItemsView()
        {
            InitializeComponent();
        }

        private void OnBrandBoxFocused(object sender, RoutedEventArgs e) => Offer("brand");

        private void OnCategoryBoxFocused(object sender, RoutedEventArgs e) => Offer("category");

        private void Offer(string field)
        {
            if (this.DataContext is ItemsViewModel vm)
            {
                vm.OpenNamesCommand.Execute(field);
            }
        }

        private void OnChooseItemSheet(object sender, RoutedEventArgs e)
        {
            // Browse a master sheet's text.
            if (!(this.DataContext is ItemsViewModel vm))
            {
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "The shop's item master";
            dialog.Filter = "Sheets (*.csv;*.txt;*.tsv)|*.csv;*.txt;*.tsv|All files (*.*)|*.*";
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            try
            {
                vm.ImportText = File.ReadAllText(dialog.FileName);
            }
            catch (System.IO.IOException)
            {
                return; // unreadable file.
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Uri resourceLocater = new Uri("/SolneTix;component/shop/ui/views/itemsview.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
            // The markup carries no x:Class, so no connection ids either: its named parts are
            // handed to Connect here, in the order Connect numbers them.
            System.Windows.Markup.IComponentConnector connector = this;
            connector.Connect(1, LogicalTreeHelper.FindLogicalNode(this, "BrandBox"));
            connector.Connect(2, LogicalTreeHelper.FindLogicalNode(this, "CategoryBox"));
            connector.Connect(3, LogicalTreeHelper.FindLogicalNode(this, "ChooseItemSheet"));
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.BrandBox = (System.Windows.Controls.TextBox)target;
                    this.BrandBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.OnBrandBoxFocused);
                    return;
                case 2:
                    this.CategoryBox = (System.Windows.Controls.TextBox)target;
                    this.CategoryBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.OnCategoryBoxFocused);
                    return;
                case 3:
                    ((System.Windows.Controls.Button)target).Click += new System.Windows.RoutedEventHandler(this.OnChooseItemSheet);
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
