/*
 * End-to-end tests of the tray program in one process: each writes or clears the config under
 * HOME, starts a CustomApplicationContext through Prova, then calls OnTimer by hand and reads
 * private fields such as notifyIcon, timer and dt by reflection. Parallel runs are off for the
 * whole assembly, since the tests share HOME, the current directory, WMI_SHARES, the registry Run
 * key and port 25.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bralarex.UserControls.Cs;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenreRa.Tests
{
    public class CustomApplicationContextTests
    {
        /// <summary>
        /// The six decoy names each aaa_cuscinetto folder must hold, no more; the watch test's
        /// percentages split a folder's share over these six.
        /// </summary>
        static readonly string[] Esche = { "bralarex.doc", "bralarex2.doc", "2012-01-02 14.JPG", "2012-01-03 62.JPG", "IMG_0143.jpg", "p1010115.jpg" };

        [Fact]
        public void Start_ShowsTheTrayIconAndPlantsTheDecoys()
        {
            Prova.ScriviConfig();
            CustomApplicationContext contesto = Prova.Avvia();

            Assert.Equal("Bralarex Vs CryptoLocker", Prova.Campo<NotifyIcon>(contesto, "notifyIcon").Text);
            foreach (string cartella in new string[] { Prova.Documenti, Prova.Desktop })
            {
                Assert.Equal(Esche.OrderBy(f => f), Directory.GetFiles(cartella).Select(Path.GetFileName).OrderBy(f => f));
            }
            contesto.ExitThread();
        }

        [Fact]
        public void Watch_AlertsOnAMissingDecoyAndOnAnAddedFile()
        {
            // A share makes three folders: each weighs 100 / 3.
            Prova.ScriviConfig();
            // Where backslash is not a path separator, the share path built below is a relative
            // name, so it is created under this directory.
            Environment.CurrentDirectory = Prova.Home;
            // While set, ManagementClass answers one Win32_Share named Condivisa; it is cleared in
            // finally so no later start sees a share.
            Environment.SetEnvironmentVariable("WMI_SHARES", "Condivisa");
            CustomApplicationContext contesto;
            try
            {
                contesto = Prova.Avvia();
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_SHARES", null);
            }
            NotifyIcon notifyIcon = Prova.Campo<NotifyIcon>(contesto, "notifyIcon");
            System.Timers.Timer timer = Prova.Campo<System.Timers.Timer>(contesto, "timer");
            string condivisa = Path.Combine(@"\\" + Environment.MachineName + @"\Condivisa", "aaa_cuscinetto");
            Assert.Equal(6, Directory.GetFiles(condivisa).Length);

            Assert.Empty(Prova.RispondiAiMessaggi(() => contesto.OnTimer(null, null)));
            Assert.Equal("Bralarex Vs CryptoLocker", notifyIcon.Text);
            Assert.Equal(10000, timer.Interval);

            // One of six decoys gone in one of three folders: 100 / 3 * 70 % / 6.
            string esca = Path.Combine(Prova.Documenti, "IMG_0143.jpg");
            File.Move(esca, esca + ".locked");
            List<string> messaggi = Prova.RispondiAiMessaggi(() => contesto.OnTimer(null, null));
            // Worked: 100 / 3 = 33.33 for the folder, 70 % of it is 23.33, and over six decoys
            // that gives 3.888 for the one renamed.
            Assert.StartsWith("ALERT PROBABLY VIRUS CRYPTOLOCKER: P: 3.8888", Assert.Single(messaggi));
            Assert.Equal("Bralarex Vs CryptoLocker ALERT VIRUS", notifyIcon.Text);
            // Pixel (8, 8) must be the alert red 0xd32f2f, so the icon image itself changes, not
            // only its text.
            Assert.Equal(Color.FromArgb(0xd3, 0x2f, 0x2f).ToArgb(), notifyIcon.Icon.ToBitmap().GetPixel(8, 8).ToArgb());
            // Each alert doubles the interval: 10 000 to 20 000 ms here, then 40 000 on the next
            // alert.
            Assert.Equal(20000, timer.Interval);

            // All decoys back, one file more.
            File.Move(esca + ".locked", esca);
            File.WriteAllText(Path.Combine(Prova.Desktop, "note.txt"), "");
            Assert.Single(Prova.RispondiAiMessaggi(() => contesto.OnTimer(null, null)));
            Assert.Equal(40000, timer.Interval);

            // A decoy folder gone counts as all its decoys missing.
            Directory.Delete(Prova.Desktop, true);
            // All six Desktop decoys count as missing: 33.33 × 70 % = 23.33, with no part from the
            // other folders.
            Assert.StartsWith("ALERT PROBABLY VIRUS CRYPTOLOCKER: P: 23.333", Assert.Single(Prova.RispondiAiMessaggi(() => contesto.OnTimer(null, null))));

            contesto.ExitThread();
            // Non-recursive, so it passes only if ExitThread removed the aaa_cuscinetto folder
            // inside the share.
            Directory.Delete(Path.GetDirectoryName(condivisa));
        }

        [Fact]
        public void AlertMail_ReachesTheValidContactsAndNamesTheChangedFolder()
        {
            // A contact with a leading space and one that is not a mail address; only the first
            // may receive mail.
            Prova.ScriviConfig(" uno@example.org", "not an address");
            CustomApplicationContext contesto = Prova.Avvia();
            File.Delete(Path.Combine(Prova.Documenti, "bralarex.doc"));

            using (SmtpAscoltatore smtp = new SmtpAscoltatore())
            {
                Prova.RispondiAiMessaggi(() => contesto.OnTimer(null, null));

                // The report goes to the sender's own address, then the contact gets the warning.
                Assert.Equal(2, smtp.Mail.Count);
                Assert.StartsWith("<info@vendor.example>", smtp.Mail[0]);
                // The report names the Documents decoy folder, where a decoy went, and not the
                // untouched Desktop one.
                Assert.Contains(Prova.Documenti, smtp.Mail[0]);
                Assert.DoesNotContain(Prova.Desktop, smtp.Mail[0]);
                // The leading space is gone in RCPT, and the invalid address got no mail, since
                // only two arrived.
                Assert.StartsWith("<uno@example.org>", smtp.Mail[1]);
            }
            contesto.ExitThread();
        }

        [Fact]
        public void Contacts_SavedInConfigFormReachTheFileAndTheWatcher()
        {
            Prova.ScriviConfig("uno@example.org");
            CustomApplicationContext contesto = Prova.Avvia();

            ConfigForm form = ApriConfig(contesto);
            // The grid is bound to the form's own table, so rows added here act as if typed in.
            DataTable tabella = (DataTable)((DataGridView)form.Controls.Find("gridEmailAddresses", true)[0]).DataSource;
            Assert.Equal("uno@example.org", tabella.Rows[0]["EmailAddress"]);
            tabella.Rows.Add("due@example.org");
            ((Button)form.Controls.Find("btnSalva", true)[0]).PerformClick();

            Assert.Contains("<EmailAddress value=\"due@example.org\" />", File.ReadAllText(Prova.FileConfig));
            Assert.Contains("<Language value=\"en-US\" />", File.ReadAllText(Prova.FileConfig));
            // dt, the context's contact table, now has both rows, handed over when the saving form
            // closed.
            Assert.Equal(2, Prova.Campo<DataTable>(contesto, "dt").Rows.Count);

            // Closed without saving: the contacts stay.
            form = ApriConfig(contesto);
            ((DataTable)((DataGridView)form.Controls.Find("gridEmailAddresses", true)[0]).DataSource).Rows.Clear();
            // Closing without Save passes null to chiusuraForm, so neither dt nor the file may
            // lose the cleared rows.
            form.Close();
            Assert.Equal(2, Prova.Campo<DataTable>(contesto, "dt").Rows.Count);
            Assert.Contains("due@example.org", File.ReadAllText(Prova.FileConfig));
            contesto.ExitThread();
        }

        /// <summary>
        /// Opens Config through the tray menu's first item and returns the one open ConfigForm.
        /// </summary>
        static ConfigForm ApriConfig(CustomApplicationContext contesto)
        {
            ContextMenuStrip menu = Prova.Campo<NotifyIcon>(contesto, "notifyIcon").ContextMenuStrip;
            menu.Show(Point.Empty);
            menu.Items[0].PerformClick();
            menu.Close();
            return Application.OpenForms.OfType<ConfigForm>().Single();
        }

        [Fact]
        public void FirstRun_RegistersTheStartWritesTheConfigAndOpensConfigForm()
        {
            Prova.Pulisci();
            RegistryKey run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            // false means no error if the value is absent; removing it first proves this first
            // start writes it.
            run.DeleteValue("RenreRa", false);

            CustomApplicationContext contesto = Prova.Avvia();

            Assert.Equal(Application.ExecutablePath, run.GetValue("RenreRa"));
            Assert.Contains("<chkStart value=\"true\" />", File.ReadAllText(Prova.FileConfig));
            Assert.Single(Application.OpenForms.OfType<ConfigForm>());
            contesto.ExitThread();
        }

        [Fact]
        public void Exit_RemovesTheDecoysAndHidesTheIcon()
        {
            Prova.ScriviConfig();
            CustomApplicationContext contesto = Prova.Avvia();

            contesto.ExitThread();

            Assert.False(Directory.Exists(Prova.Documenti));
            Assert.False(Directory.Exists(Prova.Desktop));
            Assert.False(Prova.Campo<NotifyIcon>(contesto, "notifyIcon").Visible);
        }
    }
}
