/*
 * Thin write-only wrapper over a tray NotifyIcon handed in by the caller; setting Icona or Tooltip
 * changes that icon at once, and nothing can be read back.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RenreRa
{
    /// <summary>
    /// Shows the watcher's state on the tray icon.
    /// </summary>
    public class DirectoryDaControllareManager
    {
        private readonly NotifyIcon notifyIcon;

        public DirectoryDaControllareManager(NotifyIcon notifyIcon)
        {
            this.notifyIcon = notifyIcon;
        }

        public Icon Icona
        {
            set { notifyIcon.Icon = value; }
        }

        public string Tooltip
        {
            set { notifyIcon.Text = value; }
        }
    }
}
