using Microsoft.WindowsAzure.Storage.Table;

namespace Dorrovel.Azure
{
    /// <summary>
    /// Row of the table BralarexSoftware: the latest version of the application named by the
    /// partition key.
    /// </summary>
    public class BralarexSoftware : TableEntity
    {
        public string Versione { get; set; }
    }
}
