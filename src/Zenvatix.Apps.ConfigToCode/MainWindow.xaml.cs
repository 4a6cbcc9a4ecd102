/*
 * Gives the window a MainWindowViewModel as its data context and turns the view model's requests
 * into WPF dialogs: a message box under the window's title, or a modal list of SIMPL's notices.
 */
using System.Windows;
using Zenvatix.Apps.ConfigToCode.Dialogs;
using Zenvatix.Apps.ConfigToCode.ViewModels;

namespace Zenvatix.Apps.ConfigToCode
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            MainWindowViewModel viewModel = new MainWindowViewModel();
            viewModel.MessageRequested += message => MessageBox.Show(this, message, Title);
            viewModel.NoticesRequested += notices => new SimpleListSelectorDialog { Owner = this, DataContext = notices }.ShowDialog();
            DataContext = viewModel;
        }
    }
}
