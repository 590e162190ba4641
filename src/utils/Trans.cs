using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using PelneVio.interfaces;

namespace PelneVio.utils
{
    /// <summary>
    /// The program's texts. Each language is a key = value file data/translations/&lt;code&gt;.ini
    /// beside the program, read with IniFile.
    /// </summary>
    public class Trans
    {
        public static IHost host;
        public static Trans trans = new Trans(Path.Combine(Application.StartupPath, "data", "translations"));

        public class Language
        {
            public string code;
            public IniSection texts;
        }

        public Dictionary<string, Language> languages = new Dictionary<string, Language>();
        public Language active;

        public Trans(string folder)
        {
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.ini"))
                {
                    IniFile ini = new IniFile();
                    ini.Read(file);
                    Language l = new Language();
                    l.code = ini.name;
                    l.texts = ini.sections[""];
                    languages[l.code] = l;
                }
            }
            if (!languages.TryGetValue("en", out active))
            {
                active = new Language();
                active.code = "en";
                active.texts = new IniSection("", null);
            }
        }

        /// <summary>
        /// The text of the active language, English where it has none, else the key itself.
        /// </summary>
        public static string T(string key)
        {
            string text = trans.active.texts.StringValue(key, "");
            if (text.Length == 0 && trans.languages.ContainsKey("en"))
            {
                text = trans.languages["en"].texts.StringValue(key, "");
            }
            return text.Length == 0 ? key : text.Replace("\\n", "\n");
        }

        /// <summary>
        /// T with arg put where the text has %.
        /// </summary>
        public static string T1(string key, string arg)
        {
            return T(key).Replace("%", arg);
        }

        /// <summary>
        /// Switches to the language with this code, if there is one, and raises
        /// host.languageChanged.
        /// </summary>
        public static void SelectByCode(string code)
        {
            Language l;
            if (!trans.languages.TryGetValue(code, out l) || l == trans.active)
            {
                return;
            }
            trans.active = l;
            host.FireLanguageChanged();
        }
    }
}
