using System;
using System.Data;

namespace Bralarex.UserControls.Cs
{
    public class CambiaDataTableEventArgs : EventArgs
    {
        public CambiaDataTableEventArgs(DataTable valore)
        {
            Valore = valore;
        }

        /// <summary>
        /// The saved contacts, in the column "EmailAddress", or null when nothing was saved.
        /// </summary>
        public DataTable Valore { get; private set; }
    }
}
