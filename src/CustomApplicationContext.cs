/*
 * Runs as a tray application that plants six decoy files in an "aaa_cuscinetto" subfolder under
 * Documents, Desktop and every local share whose name has no "$", then checks those folders every
 * 10 seconds. OnTimer scores each folder by how many decoy names have gone missing and how many
 * extra files have appeared, and once the sum reaches 1 it switches the tray icon, emails every
 * contact address and shows a warning. The constructor runs the setup steps in a fixed order: tray
 * icon, decoy folders, timer, contact table, XML config under Documents, a version check against
 * Azure Table storage, then a usage log written on a background task. The contact table dt is
 * filled from the config, replaced when the config form closes and read by the timer. On exit the
 * timer is disposed before the decoy folders are deleted.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Configuration;
using System.Xml;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using WpfFormBralarexDOJLibrary;
using System.Net;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Dorrovel.Azure;
using System.Net.Sockets;
using System.Net.Mail;
using System.Management;
using BralarexC.Funzioni;
using System.Collections.Generic;
using Bralarex.UserControls.Cs;
using System.Data;

namespace RenreRa
{
    /// <summary>
    /// Runs with no main form, so the message loop lasts until ExitThread is called from the Exit
    /// menu item.
    /// </summary>
    public class CustomApplicationContext : ApplicationContext
    {
        /// <summary>
        /// InitializeContext loads this icon from the application base directory; if loading fails,
        /// the constructor's catch shows the exception and none of the later setup steps run.
        /// </summary>
        private static readonly string IconFileName = @"torvolor_icon.ico";
        /// <summary>
        /// Loaded from the base directory each time an alert fires; a load failure shows the
        /// exception but the alert still goes ahead.
        /// </summary>
        private static readonly string IconAlertFileName = "bralarex_alert.ico";
        /// <summary>
        /// The alert tooltip is built by appending to this text, so the normal and alert tooltips
        /// share the same prefix.
        /// </summary>
        private static readonly string DefaultTooltip = "Bralarex Vs CryptoLocker";

        /// <summary>
        /// Base folders whose decoy subfolder exists; OnTimer divides 100 by its count and
        /// CancellaCartelleUtente removes the subfolder under each entry.
        /// </summary>
        List<string> DirectoryDaControllare;
        /// <summary>
        /// Candidate base folders from CreaLista_CartelleUtente; only those where the decoy
        /// subfolder exists or can be created are copied into DirectoryDaControllare.
        /// </summary>
        List<string> DirectoryDaControllareForse;
        /// <summary>
        /// Decoy names looked for in every watched folder; its count (6) is the expected file count
        /// and the divisor for each decoy's share of the score.
        /// </summary>
        List<string> FileDaCercare;
        /// <summary>
        /// Built around the tray icon; OnTimer switches the icon and tooltip through its Icona and
        /// Tooltip properties.
        /// </summary>
        private readonly DirectoryDaControllareManager myManager;

        //UPDATE
        WebClient wbc;

        /// <summary>
        /// Name of the decoy subfolder created under each base folder; ControllaCartelleUtente,
        /// OnTimer and CancellaCartelleUtente must all use the same value.
        /// </summary>
        string DIR_CUSCINETTO = "aaa_cuscinetto";
        /// <summary>
        /// Filled from the executing assembly's file version by ControllaNuovaVersione and sent to
        /// the cloud log as VersioneLocale.
        /// </summary>
        string versionLocale = "";
        /// <summary>
        /// Appended to the download base URL and also used as the local file name, in both
        /// DownloadFile_NuovaVersione and wbc_DownloadFileCompleted.
        /// </summary>
        string fileNameInstallazione = "SetupBralarexDOJ.msi";

        string dirUtente = "";
        string file_config_utente_xml = "";
        /// <summary>
        /// Serves as the Run registry value name, the row key of the cloud user log, the partition
        /// key of the version lookup and the sender name in alert emails.
        /// </summary>
        string appName = "RenreRa";

        /// <summary>
        /// Both language fields are set from the config's Language element; the code is kept as
        /// written while the description falls back to Italian for any code not in the list.
        /// </summary>
        string LinguaNelConfigCodice = "";
        string LinguaNelConfigDescri = "";
        /// <summary>
        /// Holds the last contact address in the config that is not one of the two fixed addresses;
        /// it is reported to the cloud log.
        /// </summary>
        string EmailAddressUser = "";

        /// <summary>
        /// Contact table with one EmailAddress column; OnTimer reads it and checks it for null
        /// before use.
        /// </summary>
        System.Data.DataTable dt = null;
        /// <summary>
        /// Raises Elapsed on a thread-pool thread, so OnTimer does not run on the UI thread.
        /// </summary>
        System.Timers.Timer timer = null;

        public CustomApplicationContext()
        {
            try
            {
                // Has to run first: the manager below is given notifyIcon, which is null until
                // this call.
                InitializeContext();
                myManager = new DirectoryDaControllareManager(notifyIcon);

                // These names must match the files that CreaFileDaControllare writes, or freshly
                // made folders would count as having missing decoys.
                FileDaCercare = new List<string>();
                FileDaCercare.Add("bralarex.doc");
                FileDaCercare.Add("bralarex2.doc");

                FileDaCercare.Add("2012-01-02 14.JPG");
                FileDaCercare.Add("2012-01-03 62.JPG");
                FileDaCercare.Add("IMG_0143.jpg");
                FileDaCercare.Add("p1010115.jpg");

                // Candidates must be collected before ControllaCartelleUtente filters them into
                // DirectoryDaControllare, which the timer uses.
                CreaLista_CartelleUtente();
                ControllaCartelleUtente();

                timer = new System.Timers.Timer();
                // 10000 ms gives the first check 10 seconds after start; each alert doubles the
                // interval.
                timer.Interval = 10000;
                timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimer);
                timer.Start();

                // The table has to exist before UtenteConfig, because LeggiFileConfigXml adds the
                // config's addresses as rows to dt.
                CreaDataTable();

                UtenteConfig();

                // Created before the version check, because a Yes answer there starts
                // DownloadFileAsync on this client at once.
                wbc = new WebClient();
                wbc.DownloadFileCompleted += new AsyncCompletedEventHandler(wbc_DownloadFileCompleted);
                // Sets versionLocale, which the cloud log reports.
                ControllaNuovaVersione();
                try
                {
                    // The catch here covers only scheduling the task; an exception inside it stays
                    // on the Task, and LogSuAzure swallows its own errors anyway.
                    Task.Run(() => LogSuAzure());
                }
                catch (Exception)
                {
                    MessageBox.Show("error on cloud");
                }

            }
            catch (Exception ex)
            {
                // Any failure in an earlier step shows the full exception text and skips every
                // step after it.
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Creates a fresh table each call; the column name "EmailAddress" is the one
        /// LeggiFileConfigXml and OnTimer index rows by.
        /// </summary>
        private void CreaDataTable()
        {
            // Crea tabella elenco contatti
            dt = new System.Data.DataTable();
            //Imposta le colonne DataTable
            DataColumn dcEmailAddress = new DataColumn("EmailAddress");
            dcEmailAddress.DataType = System.Type.GetType("System.String");
            dt.Columns.Add(dcEmailAddress);
        }

        /// <summary>
        /// Rebuilds the menu on every opening: the items are cleared first so they don't pile up,
        /// then Config, Help/About, a separator and Exit are added.
        /// </summary>
        void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // The strip holds no items when Opening fires, and WinForms cancels the opening of an
            // empty strip, so the flag is reset for the menu built below to show.
            e.Cancel = false;

            notifyIcon.ContextMenuStrip.Items.Clear();

            ToolStripMenuItem showDetailsItem = new ToolStripMenuItem("&Config");
            showDetailsItem.Click += new EventHandler(showDetailsItem_Click);
            notifyIcon.ContextMenuStrip.Items.Add(showDetailsItem);

            ToolStripMenuItem showHelpItem = new ToolStripMenuItem("&Help/About");
            showHelpItem.Click += new EventHandler(showHelpItem_Click);
            notifyIcon.ContextMenuStrip.Items.Add(showHelpItem);

            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem exitItem = new ToolStripMenuItem("&Exit");
            exitItem.Click += new EventHandler(exitItem_Click);
            notifyIcon.ContextMenuStrip.Items.Add(exitItem);
        }

        /// <summary>
        /// Keeps at most one intro window; while one is open it is only brought to the front, and
        /// its Closed handler clears the field so the next call makes a new one.
        /// </summary>
        void ShowIntroForm()
        {
            if (introForm == null)
            {
                introForm = new IntroForm();
                introForm.Closed += new EventHandler(introForm_Closed);
                // introForm is a WPF Window shown from a WinForms message loop; without this
                // interop call it would not receive keyboard input when shown modelessly.
                System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(introForm);
                introForm.Show();
            }
            else
            {
                introForm.Activate();
            }
        }

        /// <summary>
        /// Keeps at most one config form in the same way as ShowIntroForm; its chiusuraForm event
        /// hands back the edited contact table.
        /// </summary>
        void ShowDetailsForm()
        {
            if (detailsForm == null)
            {
                detailsForm = new ConfigForm();
                detailsForm.chiusuraForm += new CambiaDataTable(detailsForm_chiusuraForm);
                detailsForm.Closed += new EventHandler(detailsForm_Closed);
                detailsForm.Show();
            }
            else
            {
                detailsForm.Activate();
            }
        }

        /// <summary>
        /// Expects the args to be CambiaDataTableEventArgs; a null Valore keeps the current
        /// contacts, otherwise the whole table OnTimer reads is replaced.
        /// </summary>
        private void detailsForm_chiusuraForm(object sender, EventArgs e)
        {
            System.Data.DataTable dt1 = ((CambiaDataTableEventArgs)e).Valore;
            if (dt1 != null)
            {
                dt = dt1;
            }
        }

        void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowIntroForm();
        }

        /// <summary>
        /// A left click opens the same menu as a right click by calling NotifyIcon's non-public
        /// ShowContextMenu method through reflection.
        /// </summary>
        void notifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(notifyIcon, null);
            }
        }

        void showHelpItem_Click(object sender, EventArgs e)
        {
            ShowIntroForm();
        }

        void showDetailsItem_Click(object sender, EventArgs e)
        {
            ShowDetailsForm();
        }

        /// <summary>
        /// Each field is null while its window is closed; the Closed handlers reset them and
        /// ExitThreadCore closes any that are still open.
        /// </summary>
        System.Windows.Window introForm = null;
        ConfigForm detailsForm = null;

        void detailsForm_Closed(object sender, EventArgs e)
        {
            detailsForm = null;
        }

        void introForm_Closed(object sender, EventArgs e)
        {
            introForm = null;
        }

        NotifyIcon notifyIcon;
        IContainer components;
        /// <summary>
        /// The NotifyIcon is created inside components, so disposing the container also removes the
        /// tray icon.
        /// </summary>
        void InitializeContext()
        {
            components = new Container();
            Icon appIcon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IconFileName));

            notifyIcon = new NotifyIcon(components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = appIcon,
                Text = DefaultTooltip,
                Visible = true
            };

            notifyIcon.ContextMenuStrip.Opening += new CancelEventHandler(ContextMenuStrip_Opening);
            notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);
            notifyIcon.MouseUp += new MouseEventHandler(notifyIcon_MouseUp);
        }

        /// <summary>
        /// Releases components, and with it the NotifyIcon, only on an explicit dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
        }

        void exitItem_Click(object sender, EventArgs e)
        {
            ExitThread();
        }


        protected override void ExitThreadCore()
        {
            // The watch stops first, so that no later tick takes the removal of the decoys for an
            // attack.
            if (timer != null)
            {
                timer.Dispose();
            }
            // Deletes the decoy subfolders together with any files the user put in them.
            CancellaCartelleUtente();

            if (introForm != null)
            {
                introForm.Close();
            }

            if (detailsForm != null)
            {
                detailsForm.Close();
            }

            // before we exit lets cleanup notify icon
            notifyIcon.Visible = false;

            base.ExitThreadCore();
        }

        #region CONTROLLA LE CARTELLE

        // Specify what you want to happen when the Elapsed event is raised. 

        public void OnTimer(object sender, System.Timers.ElapsedEventArgs args)
        {
            // Each folder weighs 100 / Count: 2 folders give 50, 3 give 33.3. Example with 2
            // folders: 35 points for missing decoys and 15 for extra files, per folder.
            double percTotale = 100.0 / DirectoryDaControllare.Count;
            // With 3 folders each one weighs 33.3: 23.3 points for missing names and 10 for extra
            // files.
            double percParzialeSuDirectory = percTotale * 70 / 100;
            double percParzialeSuNumero = percTotale * 30 / 100;

            double probabilita = 0;
            double percParziale = 0;
            double percParzialeNumero = 0;

            // Expected file count per folder, 6 with the current list.
            int numeroRicercato = FileDaCercare.Count;
            int TrovatoNumero = 0;
            int TrovatoFilename = 0;

            DirectoryInfo di;
            string path = "";
            string filePath = "";

            // Decoy subfolders whose own share reaches 1; SendEmail lists them in the mail body.
            List<string> directoryInfette = new List<string>();

            // With no watched folders, 100.0 / 0 is infinity in double arithmetic, but this loop
            // never runs, probabilita stays 0 and no alert is raised.
            foreach (var item in DirectoryDaControllare)
            {
                path = Path.Combine(item, DIR_CUSCINETTO);
                percParziale = 0;
                percParzialeNumero = 0;

                TrovatoNumero = 0;
                TrovatoFilename = 0;

                //cicla i file contati
                di = new DirectoryInfo(path);

                // Counts every file in the decoy folder, not only the decoy names, so any file the
                // user drops here counts toward the "multiplied" share. A folder that is gone counts
                // as empty, so all its decoys are missing.
                TrovatoNumero = di.Exists ? di.GetFiles().Length : 0;
                // Caps the count at twice the expected number (12), so extra files can never add
                // more than the folder's 30% share.
                if (TrovatoNumero >= numeroRicercato * 2)
                {
                    TrovatoNumero = numeroRicercato * 2;
                }

                if (TrovatoNumero > numeroRicercato)
                {
                    // Example with 2 folders: the number share is 15, and 9 files give 15 / 6 * 3
                    // = 7.5 points.
                    percParzialeNumero = (percParzialeSuNumero / numeroRicercato) * (TrovatoNumero - numeroRicercato);
                }
                probabilita = probabilita + percParzialeNumero;

                //con tali nomi
                foreach (var file in FileDaCercare)
                {
                    filePath = Path.Combine(path, file);
                    if (File.Exists(filePath))
                    { TrovatoFilename++; }
                }
                // Example with 2 folders: the name share is 35, and 4 of 6 decoys found gives 35 -
                // 35 / 6 * 4 = 11.67 points; all 6 found gives 0.
                percParziale = percParzialeSuDirectory - (percParzialeSuDirectory / numeroRicercato) * TrovatoFilename;
                probabilita = probabilita + percParziale;

                // probabilita is summed across folders and decides the alert below; a folder goes
                // into the list only when its own share reaches 1.
                if (percParziale + percParzialeNumero >= 1)
                {
                    directoryInfette.Add(path);
                }
            }

            // A threshold of 1 means a single missing decoy in any folder is enough to raise the
            // alert with up to 11 folders, and a single extra file with up to 5.
            if (probabilita >= 1)
            {
                //ICONA ALERT
                try
                {
                    Icon appIconAlert = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IconAlertFileName));
                    myManager.Icona = appIconAlert;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }

                myManager.Tooltip = DefaultTooltip + " ALERT VIRUS";
                // Only rows with a non-blank address are used, and SendEmail checks each address's
                // format again before sending.
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        if (row["EmailAddress"] != DBNull.Value && row["EmailAddress"].ToString().Trim().Length > 0)
                        {
                            SendEmail(row["EmailAddress"].ToString().Trim(), directoryInfette);
                        }
                    }
                }
                // Doubling the interval spaces out repeated alerts while the decoys stay changed:
                // 10 s, then 20, 40 and so on.
                timer.Interval = timer.Interval * 2;
                // MainForm is never assigned in this class, so the box has no owner window; the
                // score is shown as a raw number followed by "%".
                MessageBox.Show(MainForm, "P: " + probabilita.ToString() + " % " + Bralarex.Risorse.Vocabolario.probabile_computer_infetto + " - " + Bralarex.Risorse.Vocabolario.spegni_immediatamente, "ALERT PROBABLY VIRUS CRYPTOLOCKER", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Appends to the candidate list without clearing it, so calling it again would add
        /// duplicate entries.
        /// </summary>
        private void CreaLista_CartelleUtente()
        {

            //cartella Documenti e Desktop
            if (DirectoryDaControllareForse == null)
                DirectoryDaControllareForse = new List<string>();

            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            DirectoryDaControllareForse.Add(path);

            path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            DirectoryDaControllareForse.Add(path);

            //Tutte le condivisioni
            using (ManagementClass managementClassShare = new ManagementClass("Win32_Share"))
            {

                using (ManagementClass managementClassPC = new ManagementClass("Win32_computersystem"))
                {
                    string MyPcName = null;
                    ManagementObjectCollection mocPC = managementClassPC.GetInstances();

                    // Keeps the Name of the last computer-system instance; it becomes the host
                    // part of each share's UNC path.
                    foreach (ManagementObject mo in mocPC)
                    {
                        MyPcName = mo["Name"].ToString();
                    }

                    ManagementObjectCollection moc = managementClassShare.GetInstances();
                    string DrivesSharePath = string.Empty;
                    foreach (ManagementObject mo in moc)
                    {
                        // Builds a UNC path of the form \\machine\share for each share the WMI
                        // Win32_Share class reports.
                        DrivesSharePath = String.Format(@"\\{0}\{1}", MyPcName, mo["Name"]);

                        // Skips any share whose name contains "$", which leaves out administrative
                        // shares such as C$ or ADMIN$.
                        if (DrivesSharePath.IndexOf("$") == -1)
                        {
                            DirectoryDaControllareForse.Add(DrivesSharePath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A missing decoy subfolder is created and filled with decoys; an existing one is watched
        /// as it is, with no decoys rewritten, so a leftover folder with changed contents is scored
        /// on the first tick.
        /// </summary>
        private void ControllaCartelleUtente()
        {
            string path = "";

            if (DirectoryDaControllare == null)
                DirectoryDaControllare = new List<string>();

            foreach (var item in DirectoryDaControllareForse)
            {
                path = Path.Combine(item, DIR_CUSCINETTO);

                if (!Directory.Exists(path))
                {
                    // A folder that cannot be created, such as a read-only share, is silently
                    // dropped from the watch list by the check below.
                    try { Directory.CreateDirectory(path); } catch { }
                    if (Directory.Exists(path))
                    {
                        DirectoryDaControllare.Add(item);
                        // An exception from copying the decoys is not caught here and reaches the
                        // constructor's catch.
                        CreaFileDaControllare(path);
                    }
                }
                else
                {
                    if (Directory.Exists(path))
                    {
                        DirectoryDaControllare.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Writes bralarex.doc as a new 1000-byte file and copies the other five decoys from the
        /// Resources folder beside the assembly; File.Copy does not overwrite, so this only runs on
        /// a freshly created folder.
        /// </summary>
        private void CreaFileDaControllare(string folder)
        {
            string Fname = "";
            Fname = Path.Combine(folder, "bralarex.doc");

            using (FileStream fs = new FileStream(Fname, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.SetLength(1000);
            }

            string p = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string pdoc = "";

            pdoc = Path.Combine(p, "Resources");
            pdoc = Path.Combine(pdoc, "bralarex2.doc");
            Fname = Path.Combine(folder, "bralarex2.doc");
            File.Copy(pdoc, Fname);

            pdoc = Path.Combine(p, "Resources");
            pdoc = Path.Combine(pdoc, "2012-01-02 14.JPG");
            Fname = Path.Combine(folder, "2012-01-02 14.JPG");
            File.Copy(pdoc, Fname);

            pdoc = Path.Combine(p, "Resources");
            pdoc = Path.Combine(pdoc, "2012-01-03 62.JPG");
            Fname = Path.Combine(folder, "2012-01-03 62.JPG");
            File.Copy(pdoc, Fname);

            pdoc = Path.Combine(p, "Resources");
            pdoc = Path.Combine(pdoc, "IMG_0143.jpg");
            Fname = Path.Combine(folder, "IMG_0143.jpg");
            File.Copy(pdoc, Fname);

            pdoc = Path.Combine(p, "Resources");
            pdoc = Path.Combine(pdoc, "p1010115.jpg");
            Fname = Path.Combine(folder, "p1010115.jpg");
            File.Copy(pdoc, Fname);

        }

        /// <summary>
        /// Empties each decoy folder, files first and then subfolders recursively, because the
        /// Directory.Delete call at the end does not delete recursively and needs the folder empty.
        /// </summary>
        private void CancellaCartelleUtente()
        {
            string path = "";
            foreach (var item in DirectoryDaControllare)
            {
                path = Path.Combine(item, DIR_CUSCINETTO);
                if (Directory.Exists(path))
                {
                    DirectoryInfo directory = new DirectoryInfo(path);

                    foreach (System.IO.FileInfo file in directory.GetFiles()) file.Delete();
                    foreach (System.IO.DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);

                    System.IO.Directory.Delete(path);
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns the process working directory, which can differ from the executable's folder
        /// that the icons and decoys are loaded from.
        /// </summary>
        private static String GetApplicationPath()
        {
            return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Creates a folder under Documents with Temp and Ambiente subfolders, writes a default
        /// config on first run, then loads the config into dt and the language fields.
        /// </summary>
        private void UtenteConfig()
        {
            //Verifica config_xml
            dirUtente = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);//current user document folder

            string MyDirConfig = Path.Combine(dirUtente, "Bralarex");
            if (!Directory.Exists(MyDirConfig))
            {
                Directory.CreateDirectory(MyDirConfig);
            }

            string MyDirTemp = "";

            MyDirTemp = Path.Combine(MyDirConfig, "Temp");
            if (!Directory.Exists(MyDirTemp))
            {
                Directory.CreateDirectory(MyDirTemp);
            }

            MyDirTemp = Path.Combine(MyDirConfig, "Ambiente");
            if (!Directory.Exists(MyDirTemp))
            {
                Directory.CreateDirectory(MyDirTemp);
            }

            // The config lives in Documents\Bralarex\Ambiente. The Temp folder is created alongside
            // it but not used here.
            string fileConfigxml = Path.Combine(MyDirTemp, "config_BralarexDOJ.xml");

            file_config_utente_xml = fileConfigxml;
            try
            {
                // A missing config marks the first run: autostart is registered, a default config
                // is written and the config form opens; any failure in these steps is swallowed.
                if (!File.Exists(fileConfigxml))
                {
                    ImpostaLaPartenzaAllAvvio();
                    CreaFileConfigXml(fileConfigxml);
                    ShowDetailsForm();
                }
            }
            catch
            { }
            // Runs even when creating the config failed, because LeggiFileConfigXml returns early
            // when the file cannot be loaded.
            LeggiFileConfigXml(fileConfigxml);
        }

        /// <summary>
        /// Writes a fresh config, replacing any file of that name: today's date as a comment,
        /// Language set to the current UI culture, an empty EmailAddresses element and chkStart set
        /// to "true".
        /// </summary>
        public virtual void CreaFileConfigXml(string nomefile)
        {
            string xmlValue = "";

            XmlTextWriter textWritter = new XmlTextWriter(nomefile, null);

            textWritter.Formatting = Formatting.Indented;
            textWritter.WriteStartDocument(false);
            textWritter.WriteComment(DateTime.Now.Date.ToString());
            textWritter.WriteStartElement("Configuration");

            textWritter.WriteStartElement("Language");
            textWritter.WriteStartAttribute("value");
            xmlValue = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
            textWritter.WriteString(xmlValue);
            textWritter.WriteEndAttribute();
            textWritter.WriteEndElement();

            textWritter.WriteStartElement("EmailAddresses");
            textWritter.WriteEndElement();

            textWritter.WriteStartElement("chkStart");
            textWritter.WriteStartAttribute("value");
            xmlValue = "true";
            textWritter.WriteString(xmlValue);
            textWritter.WriteEndAttribute();
            textWritter.WriteEndElement();

            textWritter.WriteEndElement();

            textWritter.Flush();
            textWritter.Close();
        }

        /// <summary>
        /// Fills the language fields and appends one dt row per non-empty EmailAddress child; rows
        /// are only added, so a second call would duplicate the contacts.
        /// </summary>
        public virtual void LeggiFileConfigXml(string nomefile)
        {
            XmlDocument doc = new System.Xml.XmlDocument();

            DataRow row = null;

            string Value = "";
            try
            {
                // A missing or malformed file leaves doc without a root element, and the check
                // below then returns with nothing read.
                doc.Load(nomefile);
            }
            catch (Exception)
            {
            }

            XmlElement root = doc.DocumentElement;
            if (root == null)
                return;
            XmlNodeList nodeList = root.ChildNodes;

            foreach (XmlNode n in nodeList)
            {
                if (n.Name == "Language")
                {
                    try
                    {
                        Value = n.Attributes["value"].Value;
                    }
                    catch
                    {
                        // A Language element with no value attribute falls back to "it-IT".
                        Value = "it-IT";
                    }

                    string linguaChoosen = "";

                    switch (Value)
                    {
                        case "es-ES":
                            linguaChoosen = "Spanish";
                            break;
                        case "fr-FR":
                            linguaChoosen = "French";
                            break;
                        case "de-DE":
                            linguaChoosen = "German";
                            break;
                        case "sv-SE":
                            linguaChoosen = "Swedish";
                            break;
                        case "en-US":
                            linguaChoosen = "English";
                            break;
                        case "ro-RO":
                            linguaChoosen = "Romanian";
                            break;
                        case "ru-RU":
                            linguaChoosen = "Russian";
                            break;
                        // Any code not listed keeps its own value in LinguaNelConfigCodice but
                        // gets "Italian" as its description: for example "pt-BR" leads to Codice
                        // "pt-BR" and Descri "Italian".
                        default:
                            linguaChoosen = "Italian";
                            break;
                    }
                    LinguaNelConfigDescri = linguaChoosen;
                    LinguaNelConfigCodice = Value;
                }

                if (n.Name == "EmailAddresses")
                {
                    foreach (XmlNode nChild in n.ChildNodes)
                    {
                        Value = "";
                        if (nChild.Name == "EmailAddress")
                        {
                            try
                            {
                                Value = nChild.Attributes["value"].Value;
                            }
                            catch
                            {
                                Value = "";
                            }

                            if (Value.Length > 0)
                            {
                                row = dt.NewRow();
                                row["EmailAddress"] = Value;
                                dt.Rows.Add(row);

                                // The last address that is neither of the two fixed addresses
                                // wins; if every address is one of them, EmailAddressUser stays
                                // empty.
                                if (Value.Trim() != "info@vendor.example" && Value.Trim() != "postmaster@portal.example")
                                {
                                    EmailAddressUser = Value;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets the config to its defaults, since CreaFileConfigXml writes no contacts; finally
        /// makes the rewrite happen even when the delete throws.
        /// </summary>
        public virtual void AggiornaFileConfigXml(string fileXml)
        {
            try
            {
                if (File.Exists(fileXml))
                {
                    File.Delete(fileXml);
                }
            }
            catch
            {
            }
            finally
            {
                CreaFileConfigXml(fileXml);
            }
        }

        /// <summary>
        /// Adds a per-user Run value that starts the executable at logon, and only when no value of
        /// that name exists; any failure here is absorbed by UtenteConfig's catch.
        /// </summary>
        private void ImpostaLaPartenzaAllAvvio()
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (rk.GetValue(appName) == null)
                rk.SetValue(appName, System.Windows.Forms.Application.ExecutablePath);
        }

        #region INTERAZIONE CON IL CLOUD
        /// <summary>
        /// Upserts one usage row per user@machine in Azure Table storage: an existing row is
        /// replaced with its run count incremented, otherwise a new row starts at count 1 with
        /// PrimoAccesso set; every error is swallowed.
        /// </summary>
        private void LogSuAzure()
        {
            CloudStorageAccount storageAccount = null;
            CloudTableClient tableClient = null;
            try
            {
                // A missing or invalid connection string leaves both clients null, and nothing is
                // logged.
                string storageConnectionString = ConfigurationManager.AppSettings["StorageConnectionString"];

                // Retrieve the storage account from the connection string.
                storageAccount = CloudStorageAccount.Parse(storageConnectionString);
                tableClient = storageAccount.CreateCloudTableClient();

            }
            catch (Exception)
            {
            }

            try
            {
                if (storageAccount != null && tableClient != null)
                {
                    // The partition key is user@machine and the row key is the application name.
                    string machinename = Environment.UserName + "@" + Environment.MachineName;

                    CloudTable table = tableClient.GetTableReference("BralarexSoftwareUser");
                    TableOperation retrieveOperation = TableOperation.Retrieve<BralarexSoftwareUser>(machinename, appName);
                    TableResult result = table.Execute(retrieveOperation);
                    BralarexSoftwareUser updateEntity = null;

                    TableOperation log = null;
                    updateEntity = (BralarexSoftwareUser)result.Result;

                    if (updateEntity != null)
                    {
                        updateEntity.Timestamp = DateTime.Now;
                        updateEntity.Licenza = "FREE";

                        updateEntity.Lingua = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();

                        updateEntity.UserName = Environment.UserName;
                        updateEntity.MachineName = Environment.MachineName;
                        updateEntity.Dominio = Environment.UserDomainName;

                        updateEntity.VersioneLocale = versionLocale;

                        try
                        {
                            updateEntity.IpInterno = GetInternalAddress();
                        }
                        catch
                        { }
                        try
                        {
                            updateEntity.IpEsterno = GetPublicIP();
                        }
                        catch
                        { }

                        try
                        {
                            // If the increment throws, the count starts again at 1.
                            updateEntity.NumeroEsecuzioni = updateEntity.NumeroEsecuzioni + 1;
                        }
                        catch
                        {
                            updateEntity.NumeroEsecuzioni = 1;
                        }

                        updateEntity.EmailAddress = EmailAddressUser;

                        log = TableOperation.Replace(updateEntity);
                    }
                    else
                    {
                        updateEntity = new BralarexSoftwareUser(machinename, appName);
                        updateEntity.Timestamp = DateTime.Now;
                        updateEntity.Licenza = "FREE";

                        updateEntity.Lingua = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();

                        updateEntity.UserName = Environment.UserName;
                        updateEntity.MachineName = Environment.MachineName;
                        updateEntity.Dominio = Environment.UserDomainName;

                        updateEntity.VersioneLocale = versionLocale;

                        // The operation holds the entity object and only runs at the end, so the
                        // fields set after this line still go into the insert.
                        log = TableOperation.Insert(updateEntity);

                        try
                        {
                            updateEntity.IpInterno = GetInternalAddress();
                        }
                        catch
                        { }
                        try
                        {
                            updateEntity.IpEsterno = GetPublicIP();
                        }
                        catch
                        { }

                        updateEntity.PrimoAccesso = DateTime.Now;
                        updateEntity.EmailAddress = EmailAddressUser;
                        updateEntity.NumeroEsecuzioni = 1;

                    }

                    if (log != null)
                    {
                        tableClient.GetTableReference("BralarexSoftwareUser").Execute(log);
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Reads the local file version, looks up the published version under partition appName and
        /// an empty row key, and offers a download when VersioneBralarex.IsToUpdate reports the
        /// remote one as newer.
        /// </summary>
        private void ControllaNuovaVersione()
        {
            Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
            versionLocale = fvi.FileVersion;

            string versioneRemote = "";

            CloudStorageAccount storageAccount = null;
            CloudTableClient tableClient = null;
            try
            {
                string storageConnectionString = ConfigurationManager.AppSettings["StorageConnectionString"];
                // Retrieve the storage account from the connection string.
                storageAccount = CloudStorageAccount.Parse(storageConnectionString);
                tableClient = storageAccount.CreateCloudTableClient();

            }
            catch (Exception)
            {
            }


            if (storageAccount != null && tableClient != null)
            {
                try
                {
                    // Create a retrieve operation that takes a customer entity.            
                    CloudTable table = tableClient.GetTableReference("BralarexSoftware");
                    TableOperation retrieveOperation = TableOperation.Retrieve<BralarexSoftware>(appName, "");

                    TableResult retrievedResult = table.Execute(retrieveOperation);
                    if (retrievedResult.Result != null)
                    {
                        versioneRemote = ((BralarexSoftware)retrievedResult.Result).Versione;
                    }
                }
                catch
                {
                }

            }


            // The comparison runs only when both versions are non-blank; a failed lookup leaves
            // versioneRemote empty and skips it.
            if (versionLocale.Trim().Length > 0 && versioneRemote.Trim().Length > 0)
            {
                VersioneBralarex vm = new VersioneBralarex();
                if (vm.IsToUpdate(versioneRemote, versionLocale))
                {
                    string title = appName + " " + Bralarex.Risorse.Vocabolario.newVersionAvailable;
                    string msg = appName + " " + Bralarex.Risorse.Vocabolario.newVersionAvailable + "." + Environment.NewLine + Bralarex.Risorse.Vocabolario.newVersionAvailable_downloadQuestion;
                    // Runs on the constructor's thread, so startup waits until the user answers;
                    // only Yes acts, while No and Cancel do nothing.
                    switch (MessageBox.Show(msg, title, MessageBoxButtons.YesNoCancel))
                    {
                        case DialogResult.Yes:
                            DownloadFile_NuovaVersione();

                            break;
                        case DialogResult.No:
                            break;
                        case DialogResult.Cancel:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Starts an asynchronous download into a folder on the Desktop, creating the folder first;
        /// the result is reported in wbc_DownloadFileCompleted.
        /// </summary>
        private void DownloadFile_NuovaVersione()
        {
            string resourceurl = "https://downloads.example/download/";
            //OPZIONE 1 - CARTELLA SUL DESKTOP
            string pathsave = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            pathsave = Path.Combine(pathsave, "Bralarex");
            if (!Directory.Exists(pathsave))
                Directory.CreateDirectory(pathsave);


            string remoteUri = null;
            string localUri = null;


            remoteUri = resourceurl + fileNameInstallazione;
            // The installer goes to Desktop\Bralarex. wbc_DownloadFileCompleted rebuilds this same
            // path, so both must change together.
            localUri = Path.Combine(pathsave, fileNameInstallazione);

            wbc.DownloadFileAsync(new Uri(remoteUri), localUri);
        }

        /// <summary>
        /// Nothing is shown when the download failed or was cancelled; on success the message tells
        /// the user to close the application and gives the installer's path.
        /// </summary>
        void wbc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            //OPZIONE 1 - CARTELLA SUL DESKTOP
            string pathsave = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            pathsave = Path.Combine(pathsave, "Bralarex");
            string filesave = null;
            filesave = Path.Combine(pathsave, fileNameInstallazione);

            // A failed download still leaves an empty file at that path, so completion is judged
            // by the error and cancel flags in e as well.
            if (File.Exists(filesave) && e.Error == null && !e.Cancelled)
            {
                string title = Bralarex.Risorse.Vocabolario.newVersionAvailable;
                string msg = Bralarex.Risorse.Vocabolario.DownloadCompleted + "." + Environment.NewLine;
                msg += Bralarex.Risorse.Vocabolario.CloseApplication + "." + Environment.NewLine;
                msg += Bralarex.Risorse.Vocabolario.FileInTheFolder + " " + filesave + Environment.NewLine;
                msg += Bralarex.Risorse.Vocabolario.onYourDesktop + Environment.NewLine;

                MessageBox.Show(msg, title);
            }
        }

        /// <summary>
        /// Returns the last IPv4 address the host name resolves to, or "?" when there is none; with
        /// two IPv4 addresses the second one listed is returned.
        /// </summary>
        private string GetInternalAddress()
        {
            IPHostEntry host;
            string myaddress = "?";
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    myaddress = ip.ToString();
                }
            }
            return myaddress;
        }

        /// <summary>
        /// Downloads a public IP-echo page and returns the text between "Address: " and
        /// "&lt;/body&gt;"; the +9 skips the 9 characters of "Address: ".
        /// </summary>
        public string GetPublicIP()
        {

            string url = "http://checkip.dyndns.org/";
            System.Net.WebRequest req = System.Net.WebRequest.Create(url);
            string ipAddress = "";
            using (System.Net.WebResponse response = req.GetResponse())
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    ipAddress = reader.ReadToEnd();
                }
            }
            int first = ipAddress.IndexOf("Address: ") + 9;
            int last = ipAddress.LastIndexOf("</body>");
            // Exceptions from the request or from Substring propagate; both callers wrap this call
            // in try/catch.
            ipAddress = ipAddress.Substring(first, last - first);
            return ipAddress;
        }
        #endregion

        #region INVIO EMAIL

        /// <summary>
        /// MailAddress throws on null, empty or malformed input, and that case returns false.
        /// </summary>
        public bool IsValidEmail(string email)
        {
            try
            {
                MailAddress m = new MailAddress(email);
                // Accepts only a bare address that matches the input exactly. Display-name forms
                // and leading or trailing spaces are rejected; OnTimer hands in trimmed addresses.
                return m.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each call sends two mails: a detailed one (culture, external IP, the changed folders) to
        /// the sender's own address and a shorter one to the contact; OnTimer calls this once per
        /// contact, so 3 contacts produce 6 sends.
        /// </summary>
        private void SendEmail(string EmailAddress, List<string> directoryInfette)
        {
            if (IsValidEmail(EmailAddress))
            {
                string directoryInf = "";

                // Lists one changed decoy folder per line; an empty or null list leaves this part
                // of the body blank.
                if (directoryInfette != null && directoryInfette.Count > 0)
                {
                    foreach (var item in directoryInfette)
                    {
                        directoryInf += item + Environment.NewLine;
                    }
                }

                string From = "info@vendor.example";
                string To = EmailAddress;
                string MailTitle = Bralarex.Risorse.Vocabolario.Warning;
                string cultura = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                string MailBody = "user : ";
                string htmlBodyInglese = "";

                string usr = Environment.UserName;
                string mch = Environment.MachineName;
                string intIP = "";
                string extIP = "";
                // IP lookups that fail leave their field blank rather than stopping the alert
                // mail.
                try
                {
                    intIP = this.GetInternalAddress();
                }
                catch
                { }
                try
                {
                    extIP = this.GetPublicIP();
                }
                catch
                { }

                // The text addressed to the contact has no external IP, culture or folder list;
                // the body sent to the sender's own address carries those.
                htmlBodyInglese = "<p>" + Bralarex.Risorse.Vocabolario.Dear + " " + EmailAddress + ", </p>";
                htmlBodyInglese += "<BR>"; htmlBodyInglese += Bralarex.Risorse.Vocabolario.Warning; htmlBodyInglese += "<BR>";
                htmlBodyInglese = htmlBodyInglese + "user " + usr + ". Machine " + mch; htmlBodyInglese += "<BR>";
                htmlBodyInglese = htmlBodyInglese + "ip : " + intIP; htmlBodyInglese += "<BR>";
                htmlBodyInglese = htmlBodyInglese + Bralarex.Risorse.Vocabolario.probabile_computer_infetto + " " + Bralarex.Risorse.Vocabolario.spegni_immediatamente; htmlBodyInglese += "<BR>";

                MailBody += "<BR>";
                MailBody = MailBody + "email : " + To; MailBody += "<BR>";
                MailBody += Bralarex.Risorse.Vocabolario.Warning;
                MailBody += "<BR>";
                MailBody = MailBody + "user " + usr + ". Machine " + mch;
                MailBody += "<BR>";
                MailBody = MailBody + "cultura : " + cultura; MailBody += "<BR>";
                MailBody = MailBody + "ip interno : " + intIP + " - ip esterno " + extIP; MailBody += "<BR>";
                MailBody += Bralarex.Risorse.Vocabolario.probabile_computer_infetto;
                MailBody += "<BR>";
                MailBody += directoryInf;
                MailBody += "<BR>";
                // The SMTP password is the setting SmtpPassword, so the binary holds none.
                string smtpPassword = ConfigurationManager.AppSettings["SmtpPassword"];
                // Both sends use the same SMTP server on port 25 with the same account; only the
                // first call passes a site value.
                Bralarex.Function.Site.SiteEmailManager.SendEmail(From, From, appName, MailTitle, MailBody, "", "smtp.mail.example", 25, "info@vendor.example", smtpPassword, "www.vendor.example", cultura);

                Bralarex.Function.Site.SiteEmailManager.SendEmail(From, To, appName, MailTitle, htmlBodyInglese, "", "smtp.mail.example", 25, "info@vendor.example", smtpPassword, "", cultura);

            }
        }
        #endregion
    }
}
