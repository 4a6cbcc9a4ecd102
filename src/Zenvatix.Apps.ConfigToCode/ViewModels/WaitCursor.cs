/*
 * Shows a busy cursor for the span of a using block. The constructor sets the current cursor, and
 * optionally the application-wide wait cursor, and Dispose restores the default.
 */
using System;
using System.Windows.Forms;

namespace Zenvatix.Apps.ConfigToCode.ViewModels
{
    public class WaitCursor : IDisposable
    {
        public WaitCursor(bool appStarting = false, bool applicationCursor = false)
        {
            Cursor.Current = appStarting
                ? Cursors.AppStarting
                : Cursors.WaitCursor;

            if (applicationCursor)
            {
                Application.UseWaitCursor = true;
            }
        }

        public void Dispose()
        {
            Cursor.Current = Cursors.Default;
            // Cleared even when the constructor did not set it.
            Application.UseWaitCursor = false;
        }
    }
}
