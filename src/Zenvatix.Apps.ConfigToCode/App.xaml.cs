using System.Windows;
using System.Windows.Threading;
using Zenvatix.Apps.Simplified.Views.Dialogs;

namespace Zenvatix.Apps.ConfigToCode
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// Shows an unhandled exception on the UI thread and lets the program go on.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            new UnhandledExceptionDialog(e.Exception) { Owner = MainWindow }.ShowDialog();
            e.Handled = true;
        }
    }
}
