/*
 * Code-behind for a list selection dialog: each button handler first notifies the view model held
 * in DataContext, then sets DialogResult and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using Zenvatix.Apps.ConfigToCode.ViewModels;

namespace Zenvatix.Apps.ConfigToCode.Dialogs
{
    public partial class SimpleListSelectorDialog
    {

        public SimpleListSelectorDialog()
        {
            InitializeComponent();
        }
   

        /// <summary>
        /// DataContext must be a SimpleListSelectorViewModelBase; otherwise the cast throws before
        /// DialogResult is set.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            ((SimpleListSelectorViewModelBase)DataContext).OnCancel();

            DialogResult = false;
            Close();
        }

        private void OnSelect(object sender, RoutedEventArgs e)
        {
           ((SimpleListSelectorViewModelBase)DataContext).OnSelect();

            DialogResult = true;
            Close();
        }
    }
}
