/*
 * Turns the app's own MessageWindow dialog into one-call helpers. Each helper passes its own icon
 * type and default title. Info, Success, Error and Warning show a single OK button and return
 * nothing, while Confirm asks Yes/No and reports the answer.
 */
using System.Windows;
using TORLANIX.Views.Common;
using static TORLANIX.Views.Common.MessageWindow;

namespace TORLANIX.Utils;

public static class Alert
{
    public static void Info(string message, string title = "Information")
    {
        MessageWindow.Show(message, title, MessageBoxType.Info, MessageBoxButton.OK);
    }

    public static void Success(string message, string title = "Success")
    {
        MessageWindow.Show(message, title, MessageBoxType.Success, MessageBoxButton.OK);
    }

    public static void Error(string message, string title = "Error")
    {
        MessageWindow.Show(message, title, MessageBoxType.Error, MessageBoxButton.OK);
    }

    public static void Warning(string message, string title = "Warning")
    {
        MessageWindow.Show(message, title, MessageBoxType.Warning, MessageBoxButton.OK);
    }

    public static bool Confirm(string message, string title = "Confirm")
    {
        var result = MessageWindow.Show(message, title, MessageBoxType.Question, MessageBoxButton.YesNo);
        // Only a Yes result counts as confirmation, and any other result, such as No, returns
        // false.
        return result == MessageBoxResult.Yes;
    }
}
