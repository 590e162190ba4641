/*
 * Keeps booleans as registry values of a current-user key chosen per folder; reads fall back to
 * the default when the key or value is missing, and writes create the key.
 */
using Microsoft.Win32;

namespace PelneVio.interfaces
{
    /// <summary>
    /// A folder below HKEY_CURRENT_USER\Software\PelneVio. Under Mono the registry lives in the
    /// user's home.
    /// </summary>
    public class RegMemoryFolder : IRegMemoryFolder
    {
        private string path;

        public RegMemoryFolder(string folder)
        {
            // An empty folder name gives the base key itself.
            path = "Software\\PelneVio" + (folder.Length > 0 ? "\\" + folder : "");
        }

        public bool GetBool(string key, bool def)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path))
            {
                object v = k == null ? null : k.GetValue(key);
                // Only a value whose text is "1" reads true.
                return v == null ? def : v.ToString() == "1";
            }
        }

        public void SetBool(string key, bool value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(path))
            {
                k.SetValue(key, value ? 1 : 0);
            }
        }
    }
}
