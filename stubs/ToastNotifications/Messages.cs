// Stand-in for the ToastNotifications.Messages package (2.x), which NuGet does not serve here.
// Only the four Show* extension methods the project calls.
using ToastNotifications.Core;

namespace ToastNotifications.Messages
{
    public static class InformationExtensions
    {
        public static void ShowInformation(this Notifier notifier, string message)
        {
            notifier.Show(message, MessageKind.Information);
        }
    }

    public static class ErrorExtensions
    {
        public static void ShowError(this Notifier notifier, string message)
        {
            notifier.Show(message, MessageKind.Error);
        }
    }

    public static class SuccessExtensions
    {
        public static void ShowSuccess(this Notifier notifier, string message)
        {
            notifier.Show(message, MessageKind.Success);
        }
    }

    public static class WarningExtensions
    {
        public static void ShowWarning(this Notifier notifier, string message)
        {
            notifier.Show(message, MessageKind.Warning);
        }
    }
}
