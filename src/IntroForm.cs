/*
 * WPF window that only sets its title and a plain-text Content describing the decoys, the
 * 10-second check and the alert, with no controls or handlers.
 */
namespace WpfFormBralarexDOJLibrary
{
    /// <summary>
    /// The Help/About window.
    /// </summary>
    public class IntroForm : System.Windows.Window
    {
        public IntroForm()
        {
            Title = "RenreRa - Bralarex Vs CryptoLocker";
            Content = "RenreRa puts decoy files in the folder aaa_cuscinetto of your Documents, your Desktop\n"
                + "and your shares, and checks them every 10 seconds. When they change, the tray icon turns\n"
                + "to an alert, the contacts in Config get a mail and you are warned to switch the computer off.";
        }
    }
}
