/*
 * Logs an exception and shows its message in an error box. It also wraps async UI actions: the
 * given controls are disabled and a wait cursor is shown while the action runs. Any failure goes
 * through the same logging and error box, and the controls and cursor are restored afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TORLANIX.Utils
{
    public static class ExceptionHandler
    {
        public static void Handle(Exception ex, Window owner = null)
        {
            Logger.LogError(ex, "Centralized Exception Handler caught error");

            // Only the first inner exception's message is added; deeper ones are left out.
            string message = ex.Message;
            if (ex.InnerException != null)
            {
                message += "\n\nInner details: " + ex.InnerException.Message;
            }

            if (Application.Current != null)
            {
                // Invoke runs the box on the UI thread and waits, so this can be called from
                // background threads and returns only after the box is closed.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // The owner is used only when loaded and visible; if showing it still
                        // throws, the catch falls back to a box with no owner.
                        if (owner != null && owner.IsLoaded && owner.IsVisible)
                            MessageBox.Show(owner, message, "Error Occurred", MessageBoxButton.OK, MessageBoxImage.Error);
                        else
                            MessageBox.Show(message, "Error Occurred", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    catch
                    {
                        MessageBox.Show(message, "Error Occurred", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            else
            {
                MessageBox.Show(message, "Error Occurred", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static async Task RunAsync(Func<Task> action, Window owner, params UIElement[] lockControls)
        {
            try
            {
                SetControlsEnabled(lockControls, false);
                if (owner != null) owner.Cursor = Cursors.Wait;

                await action();
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so awaiting RunAsync completes normally and the
                // caller cannot tell that the action failed.
                Handle(ex, owner);
            }
            finally
            {
                // Every passed control is set back to enabled, even one that was disabled before
                // the call.
                SetControlsEnabled(lockControls, true);
                if (owner != null) owner.Cursor = Cursors.Arrow;
            }
        }

        private static void SetControlsEnabled(UIElement[] controls, bool enabled)
        {
            if (controls == null) return;
            foreach (var c in controls)
            {
                if (c != null) c.IsEnabled = enabled;
            }
        }
    }
}
