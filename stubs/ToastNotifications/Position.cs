// Stand-in for ToastNotifications.Position (ToastNotifications package), which NuGet does not serve here.
// Stacks the open toasts at a corner of a window, the oldest nearest the corner.
using System.Collections.Generic;
using System.Windows;

namespace ToastNotifications.Position
{
    public enum Corner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    public class WindowPositionProvider
    {
        private readonly Window parent;
        private readonly Corner corner;
        private readonly double offsetX;
        private readonly double offsetY;

        public WindowPositionProvider(Window parentWindow, Corner corner, double offsetX, double offsetY)
        {
            parent = parentWindow;
            this.corner = corner;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        internal void Arrange(IList<Window> toasts)
        {
            // Left/Top of a maximized or minimized window are its restore bounds, so use the work area then.
            Rect area = parent != null && parent.WindowState == WindowState.Normal
                ? new Rect(parent.Left, parent.Top, parent.ActualWidth, parent.ActualHeight)
                : SystemParameters.WorkArea;

            bool left = corner == Corner.TopLeft || corner == Corner.BottomLeft;
            bool top = corner == Corner.TopLeft || corner == Corner.TopRight;

            double used = 0;
            foreach (Window toast in toasts)
            {
                toast.Left = left ? area.Left + offsetX : area.Right - offsetX - toast.ActualWidth;
                toast.Top = top ? area.Top + offsetY + used : area.Bottom - offsetY - used - toast.ActualHeight;
                used += toast.ActualHeight;
            }
        }
    }
}
