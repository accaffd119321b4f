using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RenreRa.Tests
{
    /// <summary>
    /// What the tests share: a clean HOME, a config with given contacts, starting the program and
    /// answering the message boxes it shows. HOME is a temporary folder set by tests/run.sh.
    /// </summary>
    static class Prova
    {
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public static readonly string Documenti = Path.Combine(Home, "aaa_cuscinetto");
        public static readonly string Desktop = Path.Combine(Home, "Desktop", "aaa_cuscinetto");
        public static readonly string FileConfig = Path.Combine(Home, "Bralarex", "Ambiente", "config_BralarexDOJ.xml");

        public static void Pulisci()
        {
            foreach (string cartella in new string[] { Documenti, Desktop, Path.Combine(Home, "Bralarex") })
            {
                if (Directory.Exists(cartella))
                {
                    Directory.Delete(cartella, true);
                }
            }
        }

        /// <summary>
        /// A config as CreaFileConfigXml writes it, with these contacts: the start is then not the first.
        /// </summary>
        public static void ScriviConfig(params string[] indirizzi)
        {
            Pulisci();
            Directory.CreateDirectory(Path.GetDirectoryName(FileConfig));
            string emails = "";
            foreach (string indirizzo in indirizzi)
            {
                emails += "<EmailAddress value=\"" + indirizzo + "\" />";
            }
            File.WriteAllText(FileConfig, "<Configuration><Language value=\"en-US\" /><EmailAddresses>" + emails + "</EmailAddresses><chkStart value=\"true\" /></Configuration>");
        }

        /// <summary>
        /// Starts the program as Program does; the watch must be running, and is then stopped so
        /// that only the test calls OnTimer.
        /// </summary>
        public static CustomApplicationContext Avvia(List<string> messaggi = null, DialogResult risposta = DialogResult.OK)
        {
            CustomApplicationContext contesto = null;
            List<string> visti = RispondiAiMessaggi(() => contesto = new CustomApplicationContext(), risposta);
            if (messaggi != null)
            {
                messaggi.AddRange(visti);
            }
            System.Timers.Timer timer = Campo<System.Timers.Timer>(contesto, "timer");
            Assert.True(timer.Enabled);
            timer.Stop();
            return contesto;
        }

        /// <summary>
        /// Runs azione and answers every message box it shows; returns "caption: text" of each.
        /// </summary>
        public static List<string> RispondiAiMessaggi(Action azione, DialogResult risposta = DialogResult.OK)
        {
            List<string> messaggi = new List<string>();
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form.Modal)
                        {
                            messaggi.Add(form.Text + ": " + form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
                            form.DialogResult = risposta;
                        }
                    }
                };
                timer.Start();
                azione();
            }
            return messaggi;
        }

        public static T Campo<T>(object oggetto, string nome)
        {
            return (T)oggetto.GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oggetto);
        }
    }
}
