/*
 * The constructor reads every EmailAddress element's value attribute from the config file into a
 * one-column table that the grid edits in place. The Save click commits the grid's pending edit,
 * rebuilds just the EmailAddresses node from the non-blank rows, saves the file and closes.
 * tabellaSalvata is set only on that path, so OnFormClosed hands the event the edited table after
 * a save and null after a close without one.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Bralarex.UserControls.Cs
{
    /// <summary>
    /// The contacts form: lists the addresses of the config file in an editable grid, and Save
    /// writes them back into the file. Closing raises chiusuraForm with the saved table, or null
    /// when nothing was saved.
    /// </summary>
    public class ConfigForm : Form
    {
        public event CambiaDataTable chiusuraForm;

        /// <summary>
        /// Same path the tests write under HOME; the constructor loads it, so a missing or
        /// malformed file makes new ConfigForm() throw.
        /// </summary>
        private readonly string fileConfigxml = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Bralarex", "Ambiente", "config_BralarexDOJ.xml");
        private readonly DataTable tabella = new DataTable();
        private readonly DataGridView gridEmailAddresses = new DataGridView();
        private DataTable tabellaSalvata = null;

        public ConfigForm()
        {
            Text = "RenreRa - Config";
            tabella.Columns.Add("EmailAddress", typeof(string));

            XmlDocument doc = new XmlDocument();
            doc.Load(fileConfigxml);
            foreach (XmlElement email in doc.SelectNodes("/Configuration/EmailAddresses/EmailAddress"))
            {
                tabella.Rows.Add(email.GetAttribute("value"));
            }

            gridEmailAddresses.Name = "gridEmailAddresses";
            gridEmailAddresses.Dock = DockStyle.Fill;
            gridEmailAddresses.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridEmailAddresses.DataSource = tabella;

            Button btnSalva = new Button();
            btnSalva.Name = "btnSalva";
            btnSalva.Text = "&Save";
            btnSalva.Dock = DockStyle.Bottom;
            btnSalva.Click += new EventHandler(btnSalva_Click);

            Controls.Add(gridEmailAddresses);
            Controls.Add(btnSalva);
        }

        void btnSalva_Click(object sender, EventArgs e)
        {
            // Pushes a cell still being typed into its row before the rows are read; without these
            // steps the last edit would be left out of the file.
            gridEmailAddresses.EndEdit();
            BindingContext[tabella].EndCurrentEdit();
            tabella.AcceptChanges();

            // Language and chkStart stay as they are; only the addresses are written anew.
            XmlDocument doc = new XmlDocument();
            doc.Load(fileConfigxml);
            XmlNode emailAddresses = doc.DocumentElement.SelectSingleNode("EmailAddresses");
            // RemoveAll also drops any attributes of the EmailAddresses element, not only its
            // children.
            emailAddresses.RemoveAll();
            foreach (DataRow row in tabella.Rows)
            {
                // Rows blank after trimming are skipped, but a kept address is written untrimmed,
                // so " a@b" keeps its space.
                if (row["EmailAddress"].ToString().Trim().Length > 0)
                {
                    XmlElement email = doc.CreateElement("EmailAddress");
                    email.SetAttribute("value", row["EmailAddress"].ToString());
                    emailAddresses.AppendChild(email);
                }
            }
            doc.Save(fileConfigxml);

            tabellaSalvata = tabella;
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (chiusuraForm != null)
            {
                chiusuraForm(this, new CambiaDataTableEventArgs(tabellaSalvata));
            }
            base.OnFormClosed(e);
        }
    }
}
