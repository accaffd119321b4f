using System;

namespace Bralarex.UserControls.Cs
{
    /// <summary>
    /// Raised by ConfigForm when it closes; the arguments are a CambiaDataTableEventArgs.
    /// </summary>
    public delegate void CambiaDataTable(object sender, EventArgs e);
}
