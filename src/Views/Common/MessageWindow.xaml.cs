/*
 * Replaces the standard message box with a themed dialog. The constructor fills in the text, picks
 * an icon glyph and background colour for the message type, and reveals the extra No and Cancel
 * buttons the button set needs. Each button handler records a MessageBoxResult and closes the
 * window. The static Show opens the dialog modally over the current main window and returns the
 * recorded result.
 */
using System.Windows;
using System.Windows.Media;

namespace TORLANIX.Views.Common;

public partial class MessageWindow : Window
{
    public enum MessageBoxType { Info, Success, Warning, Error, Question }
    /// <summary>
    /// Stays at MessageBoxResult.None if the window is closed without pressing a button, for
    /// example from the title bar.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    public MessageWindow(string message, string title = "Notification", MessageBoxType type = MessageBoxType.Info, MessageBoxButton buttons = MessageBoxButton.OK)
    {
        InitializeComponent();
        
        lblMessage.Text = message;
        lblTitle.Text = title;
        
        // Set colors/icons based on type
        switch (type)
        {
            case MessageBoxType.Success:
                iconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                txtIcon.Text = "✔";
                break;
            case MessageBoxType.Error:
                iconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                txtIcon.Text = "✘";
                break;
            case MessageBoxType.Warning:
                iconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
                txtIcon.Text = "!";
                break;
            case MessageBoxType.Question:
                iconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6366F1"));
                txtIcon.Text = "?";
                break;
            // Info, and any value outside the enum, falls through to this branch.
            default:
                iconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));
                txtIcon.Text = "i";
                break;
        }

        // Configure buttons
        if (buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel)
        {
            // The OK button doubles as Yes; btnOk_Click reads this caption back to tell the two
            // apart.
            btnOk.Content = "Yes";
            btnNo.Visibility = Visibility.Visible;
            if (buttons == MessageBoxButton.YesNoCancel)
            {
                btnCancel.Visibility = Visibility.Visible;
            }
        }
        else if (buttons == MessageBoxButton.OKCancel)
        {
            // Any other value, such as plain OK, leaves every button as the XAML defines it.
            btnCancel.Visibility = Visibility.Visible;
        }
    }

    private void btnOk_Click(object sender, RoutedEventArgs e)
    {
        // Only the caption "Yes" maps to Yes, and everything else maps to OK, so this string must
        // stay matched with the one set in the constructor.
        Result = btnOk.Content.ToString() == "Yes" ? MessageBoxResult.Yes : MessageBoxResult.OK;
        // In WPF, setting DialogResult is allowed only on a window opened with ShowDialog; on a
        // window shown any other way it throws InvalidOperationException.
        DialogResult = true;
        Close();
    }

    private void btnNo_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.No;
        // No and Cancel both set DialogResult to false, so callers have to read Result to tell
        // them apart.
        DialogResult = false;
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Cancel;
        DialogResult = false;
        Close();
    }

    public static MessageBoxResult Show(string message, string title = "Notification", MessageBoxType type = MessageBoxType.Info, MessageBoxButton buttons = MessageBoxButton.OK)
    {
        // The owner is whatever Application.Current.MainWindow is at call time, which
        // CheckInstituteWindow reassigns when it navigates.
        var win = new MessageWindow(message, title, type, buttons) { Owner = Application.Current.MainWindow };
        // ShowDialog blocks until the window closes, so Result is read only after the user has
        // made a choice.
        win.ShowDialog();
        return win.Result;
    }
}
