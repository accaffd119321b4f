using System;

namespace BralarexC.Funzioni
{
    public class VersioneBralarex
    {
        /// <summary>
        /// True when the remote dotted version is newer than the local one. Parts are compared as
        /// numbers, so 1.10 is newer than 1.9; a missing part counts as 0.
        /// </summary>
        public bool IsToUpdate(string versioneRemote, string versioneLocale)
        {
            string[] remote = versioneRemote.Trim().Split('.');
            string[] locale = versioneLocale.Trim().Split('.');
            for (int i = 0; i < Math.Max(remote.Length, locale.Length); i++)
            {
                int r = i < remote.Length ? int.Parse(remote[i]) : 0;
                int l = i < locale.Length ? int.Parse(locale[i]) : 0;
                if (r != l)
                {
                    return r > l;
                }
            }
            return false;
        }
    }
}
