/*
 * Wraps a Windows Forms NotifyIcon and its context menu. Text, Icon and Visible pass straight
 * through, menu items run a given action, and mouse clicks are reduced to left or right.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaldaBex.Boundaries
{
    /// <summary>
    /// Provides a wrapper for the Systray icon that appears in the Windows status-bar (bottom right)
    /// </summary>
    internal class WindowsNotifyIcon : IWindowsNotifyIcon, IDisposable
    {
        private ContextMenu _ctxMenu;
        private NotifyIcon _notifyIcon;

        public WindowsNotifyIcon()
        {
            _ctxMenu = new ContextMenu();
            // The icon stays hidden until Visible is set to true, and NotifyIcon shows the
            // attached menu on a right click.
            _notifyIcon = new NotifyIcon()
            {
                ContextMenu = _ctxMenu
            };
            _notifyIcon.MouseClick += NotifyIcon_MouseClick;
        }

        public void Dispose()
        {
            _ctxMenu?.Dispose();
            _notifyIcon?.Dispose();
        }

        public string Text
        {
            get => _notifyIcon.Text;
            set => _notifyIcon.Text = value;
        }

        public Icon Icon
        {
            get => _notifyIcon.Icon;
            set => _notifyIcon.Icon = value;
        }

        public bool Visible
        {
            get => _notifyIcon.Visible;
            set => _notifyIcon.Visible = value;
        }

        public event EventHandler<NotifyIconClickType> MouseClick;

        public void AddMenuItem(string text, Action action)
        {
            // The menu click's sender and arguments are dropped, and items appear in the order
            // they were added.
            _ctxMenu.MenuItems.Add(text, (sender, args) => action());
        }

        private void NotifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Every button other than left, including middle, is reported as Right.
            if (e.Button == MouseButtons.Left)
            {
                // Handlers receive the MouseEventArgs as the sender, not this wrapper.
                MouseClick?.Invoke(e, NotifyIconClickType.Left);
            }
            else
            {
                MouseClick?.Invoke(e, NotifyIconClickType.Right);
            }
        }
    }

}
