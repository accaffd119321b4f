/*
 * Message strings, all English, held as static readonly fields rather than constants, so other
 * assemblies read their values at run time instead of copying them in at build; several are
 * fragments that lack a full stop or start in lower case.
 */
namespace Bralarex.Risorse
{
    /// <summary>
    /// The program's messages, in English.
    /// </summary>
    public static class Vocabolario
    {
        public static readonly string newVersionAvailable = "New version available";
        public static readonly string newVersionAvailable_downloadQuestion = "Do you want to download it?";
        public static readonly string DownloadCompleted = "Download completed";
        public static readonly string CloseApplication = "Close the application before installing it";
        public static readonly string FileInTheFolder = "The file is in the folder";
        public static readonly string onYourDesktop = "on your desktop.";
        public static readonly string Warning = "Warning";
        public static readonly string Dear = "Dear";
        public static readonly string probabile_computer_infetto = "the computer is probably infected";
        public static readonly string spegni_immediatamente = "switch it off immediately";
    }
}
