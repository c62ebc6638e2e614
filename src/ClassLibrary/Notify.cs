/*
 * Shows a tray balloon: each Show call creates a new visible tray icon and displays the title and
 * message with an info icon and a 1000 ms timeout.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace ClassLibrary
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Notify
    {
        public Notify()
        {
        }

        public void Show(String Title, String Message)
        {
            NotifyIcon TrayIco;
            TrayIco = new NotifyIcon();
            TrayIco.Visible = true;

            TrayIco.ShowBalloonTip(1000, Title, Message, ToolTipIcon.Info);
        }
    }
}
