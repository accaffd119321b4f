/*
 * Tests that need the table service named by the StorageConnectionString setting. The usage test
 * deletes this user's row, starts the program twice and expects the run count to read 1 and then
 * 2; the update test writes a newer, then an equal version into BralarexSoftware and checks which
 * starts ask to update. Cancella and Attendi absorb the timing: deletes accept a 404 and reads
 * poll.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using BralarexC.Funzioni;
using Dorrovel.Azure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Xunit;

namespace RenreRa.Tests
{
    /// <summary>
    /// Against the storage emulator that tests/run.sh starts with stubs/azurite.sh.
    /// </summary>
    public class CloudTests
    {
        static readonly CloudTableClient Tabelle = CloudStorageAccount.Parse(ConfigurationManager.AppSettings["StorageConnectionString"]).CreateCloudTableClient();
        static readonly string VersioneLocale = FileVersionInfo.GetVersionInfo(typeof(CustomApplicationContext).Assembly.Location).FileVersion;

        [Fact]
        public void UsageLog_CountsTheStartsOfUserAndMachine()
        {
            CloudTable tabella = Tabelle.GetTableReference("BralarexSoftwareUser");
            string chiave = Environment.UserName + "@" + Environment.MachineName;
            // Result is null when no row exists; starting without the row makes the first start
            // create it with count 1.
            BralarexSoftwareUser vecchia = (BralarexSoftwareUser)tabella.Execute(TableOperation.Retrieve<BralarexSoftwareUser>(chiave, "RenreRa")).Result;
            if (vecchia != null)
            {
                Cancella(tabella, vecchia);
            }
            Prova.ScriviConfig();

            Prova.Avvia().ExitThread();
            BralarexSoftwareUser prima = Attendi(tabella, chiave, 1);
            Assert.Equal("FREE", prima.Licenza);
            Assert.Equal(VersioneLocale, prima.VersioneLocale);

            Prova.Avvia().ExitThread();
            Assert.Equal(prima.PrimoAccesso, Attendi(tabella, chiave, 2).PrimoAccesso);
        }

        /// <summary>
        /// Mono may fail a request with "Error writing headers" after the emulator has carried it
        /// out; the library's retry then finds the row already deleted.
        /// </summary>
        static void Cancella(CloudTable tabella, ITableEntity riga)
        {
            try
            {
                tabella.Execute(TableOperation.Delete(riga));
            }
            catch (StorageException ex) when (ex.RequestInformation.HttpStatusCode == 404)
            {
            }
        }

        static BralarexSoftwareUser Attendi(CloudTable tabella, string chiave, int numeroEsecuzioni)
        {
            BralarexSoftwareUser riga = null;
            // Up to 50 reads 200 ms apart, about 10 s, stopping once the row exists with the
            // wanted count; a row that never appears makes the line below throw on null.
            for (int i = 0; i < 50 && (riga == null || riga.NumeroEsecuzioni != numeroEsecuzioni); i++)
            {
                Thread.Sleep(200);
                riga = (BralarexSoftwareUser)tabella.Execute(TableOperation.Retrieve<BralarexSoftwareUser>(chiave, "RenreRa")).Result;
            }
            Assert.Equal(numeroEsecuzioni, riga.NumeroEsecuzioni);
            return riga;
        }

        [Fact]
        public void UpdateCheck_AsksOnlyForANewerVersion()
        {
            CloudTable tabella = Tabelle.GetTableReference("BralarexSoftware");
            // Partition "RenreRa" with an empty row key; the finally deletes it, so no later start
            // finds a newer version.
            BralarexSoftware ultima = new BralarexSoftware { PartitionKey = "RenreRa", RowKey = "" };
            string installazione = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Bralarex", "SetupBralarexDOJ.msi");
            Prova.ScriviConfig();
            try
            {
                ultima.Versione = VersioneLocale + ".1";
                tabella.Execute(TableOperation.InsertOrReplace(ultima));
                List<string> messaggi = new List<string>();
                Prova.Avvia(messaggi, DialogResult.No).ExitThread();
                Assert.StartsWith("RenreRa New version available: ", Assert.Single(messaggi));
                Assert.False(File.Exists(installazione));

                // Yes: the download from the unreachable site fails, and nothing says it completed.
                messaggi.Clear();
                // wbc is the context's download client; the loop pumps messages at least five
                // times and while it is busy, at most 50 × 100 ms, so any box the download raises
                // is caught and counted.
                WebClient wbc = Prova.Campo<WebClient>(Prova.Avvia(messaggi, DialogResult.Yes), "wbc");
                messaggi.AddRange(Prova.RispondiAiMessaggi(() =>
                {
                    for (int i = 0; i < 50 && (wbc.IsBusy || i < 5); i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(100);
                    }
                }));
                // Only the update question: the failed download adds no completion message.
                Assert.Single(messaggi);

                ultima.Versione = VersioneLocale;
                tabella.Execute(TableOperation.InsertOrReplace(ultima));
                messaggi.Clear();
                // Equal versions: every part compares equal, IsToUpdate returns false and no box
                // appears.
                Prova.Avvia(messaggi).ExitThread();
                Assert.Empty(messaggi);
            }
            finally
            {
                Cancella(tabella, ultima);
            }

            // Parts compare as numbers.
            Assert.True(new VersioneBralarex().IsToUpdate("1.10", "1.9"));
            // As text "9" sorts after "10"; as numbers 9 < 10, so false.
            Assert.False(new VersioneBralarex().IsToUpdate("1.9", "1.10"));
        }
    }
}
