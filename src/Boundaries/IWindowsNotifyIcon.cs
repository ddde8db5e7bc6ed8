/*
 * Wraps a notification icon: its tooltip text, Icon image and visibility, a menu built from
 * text–action pairs, and left or right mouse clicks.
 */
using System;
using System.Drawing;

namespace GaldaBex.Boundaries
{
    internal enum NotifyIconClickType
    {
        Left,
        Right
    }

    internal interface IWindowsNotifyIcon
    {
        event EventHandler<NotifyIconClickType> MouseClick;

        string Text { get; set; }

        Icon Icon { get; set; }

        bool Visible { get; set; }

        void AddMenuItem(string text, Action action);
    }
}
