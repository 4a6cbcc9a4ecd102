/*
 * Window that shows an exception's full ToString text and closes with a true DialogResult when the
 * user continues.
 */
using System;
using System.Windows;

namespace Zenvatix.Apps.Simplified.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for UnhandledExceptionDialog.xaml
    /// </summary>
    public partial class UnhandledExceptionDialog : Window
    {
        public string Message { get; set; }

        public UnhandledExceptionDialog()
        {
            InitializeComponent();
        }

        public UnhandledExceptionDialog(Exception e)
        {            
            InitializeComponent();
            Message = e.ToString();
            // Setting the window as its own DataContext lets the XAML bind to Message.
            DataContext = this;
        }

        private void OnContinue(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws if the window was not shown with ShowDialog; the catch
            // keeps Continue from rethrowing.
            try
            {
                DialogResult = true;
                Close();
            }
            catch (Exception)
            {                
            }
        }        
    }
}
