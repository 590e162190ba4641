/*
 * Holds a profile file as named sections of raw "key = value" lines, reads and writes it, and
 * combines several files. Multi-line values are fenced by lines of three double quotes in both
 * directions. Read creates the unnamed root section before anything else, and Flatten relies on
 * it. ResolveInherits, Add, Merge and Flatten copy lines between sections through IniSection,
 * which decides which value wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using PelneVio.basic;

namespace PelneVio.utils
{
    public class IniFile
    {
        public string path = "";
        public string name = "";
        public Dictionary<string, IniSection> sections = new Dictionary<string, IniSection>();

        public IniFile() {
        }
        ~IniFile() {
            Dispose();
        }
        public void Dispose() {
            foreach (IniSection s in sections.Values) {
                s.file = null;
            }
            sections.Clear();
        }
        public void Read(string _path, int extruder = -1)
        {
            // qt is true inside a triple-quoted block, and key names the entry that the block
            // extends.
            bool qt = false;
            string key = null;
            if (_path != null)
            {
                path = _path;
            }
            name = Path.GetFileNameWithoutExtension(path);
            IniSection cur = new IniSection("", this);
            // The root section exists even when the file is missing, so lines before the first
            // [header] have a section.
            sections.Add("", cur);
            if (!File.Exists(path))
            {
                return;
            }
            string[] loaded = File.ReadAllLines(path, Encoding.UTF8);
            foreach (string tl in loaded)
            {
                string l = tl.Trim();
                if (qt)
                {
                    // The closing fence is matched on the trimmed line, but body lines keep their
                    // indentation plus "\r\n". For example, "a = \"\"\"", then "  x", then
                    // "\"\"\"" stores "a =   x\r\n".
                    if (l == "\"\"\"")
                    {
                        qt = false;
                    }
                    else
                    {
                        cur.AppendToKey(key, tl + "\r\n");
                    }
                    continue;
                }
                qt = false;
                // A '#' is a comment only at the start of a trimmed line.
                if (l.StartsWith("#"))
                {
                    continue;
                }
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    string sectionname = l.Substring(1, l.Length - 2);
                    // A repeated header reopens the existing section, so its keys join those read
                    // earlier.
                    if (!sections.ContainsKey(sectionname))
                    {
                        cur = new IniSection(sectionname, this);
                        sections.Add(sectionname, cur);
                    }
                    else
                    {
                        cur = sections[sectionname];
                    }
                    continue;
                }
                if (l.IndexOf('=') >= 0)
                {
                    // addLine keeps the first line for a key, so a later duplicate in the same
                    // section is ignored. Other lines without '=' are dropped.
                    key = cur.addLine(tl,extruder);
                    string val = cur.StringValue(key);
                    // A value of exactly three quotes opens a block: the value is emptied and
                    // later lines are appended until the fence.
                    if (val == "\"\"\"")
                    {
                        qt = true;
                        cur.SetStringValue(key, "");
                    }
                }
            }                   
        }

        public IniSection AssertSection(string section)
        {
            if (!sections.ContainsKey(section))
            {
                sections.Add(section, new IniSection(section, this));
            }
            return sections[section];
        }

        public void ResolveInherits()
        {
            /* Resolves inherits repeatedly until nothing changes, so parents
             * that inherit themselves are handled as well.
             * Values of the child are not overwritten by the parent.
             * The parent can be a list of profiles separated by ;
             * which are applied in reverse order.
             */
            bool progress = false;
            do
            {
                progress = false;
                foreach (IniSection sec in sections.Values)
                {
                    // This is null for a missing key, because the default table has no "inherits"
                    // entry.
                    var parentnames = sec.StringValue("inherits");

                    // Parent doesn't exists or empty
                    if (parentnames == null || parentnames == "")
                    {
                        continue;
                    }
                    // Parents are looked up under the child's prefix, so "print:Fine" with
                    // inherits = "Base" copies from "print:Base".
                    int i = sec.name.IndexOf(':');
                    // Multiple preset names not applicable
                    if (i < 0)
                    {
                        continue;
                    }
                    string start = sec.name.Substring(0, i + 1);
                    // Removing the key first lets a parent's own inherits line be copied into the
                    // child. The next pass then resolves it, which is how chains of parents are
                    // followed.
                    sec.entries.Remove("inherits");

                    // With inherits = "A; B", B's lines are copied before A's, so B's values beat
                    // A's.
                    foreach (var parent in parentnames.Split(new char[] { ';' }).Reverse())
                    {
                        string parentname = start + parent.Trim();
                        if (!sections.ContainsKey(parentname))
                        {
                            // An unknown parent does not count as progress, and the inherits key
                            // is already gone.
                            RLog.warning("Inherting unknown section " + parentname + " for profile " + sec.name);
                            continue;
                        }
                        IniSection pa = sections[parentname];
                        foreach (string line in pa.entries.Values)
                        {
                            sec.AddIfNew(line);
                        }
                        progress = true;
                    }
                }
            } while (progress);
        }        

        /// <summary>
        /// Copies lines of f into same-named sections here, creating missing ones. addLine keeps
        /// existing keys and applies its per-extruder rules.
        /// </summary>
        public void Add(IniFile f, int extruder=-1)
        {
            foreach (IniSection s in f.sections.Values)
            {
                if (!sections.ContainsKey(s.name))
                {
                    sections.Add(s.name, new IniSection(s.name,this));
                }
                IniSection cur = sections[s.name];
                foreach (string l in s.entries.Values)
                {
                    cur.addLine(l,extruder);
                }
            }
        }

        /// <summary>
        /// Splits on sep outside double quotes and drops the quote characters. An empty trailing
        /// field is not returned. For example, a,"b,c", gives a and b,c, while a,,b gives a, an
        /// empty string and b.
        /// </summary>
        public static string[] SplitString(string content, char sep)
        {
            List<string> ar = new List<string>();
            string sb = "";
            bool quote = false;
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                if (c == '\"')
                {
                    quote = !quote;
                }
                else if (c == sep && !quote)
                {
                    ar.Add(sb);
                    sb = "";
                }
                else
                {
                    sb += c;
                }
            }
            if(sb.Length>0)
            {
                ar.Add(sb);
            }
            return ar.ToArray();
        }
        public void RemoveKey(string key)
        {
            foreach (IniSection cur in sections.Values)
            {
                if (cur.entries.ContainsKey(key))
                {
                    cur.entries.Remove(key);
                }
            }
        }

        /// <summary>
        /// Takes the first section in enumeration order that has the key. Unlike
        /// IniSection.StringValue, no defaults apply.
        /// </summary>
        public string GetValue(string key)
        {
            foreach (IniSection cur in sections.Values)
            {
                if (cur.entries.ContainsKey(key))
                {
                    string l = cur.entries[key];
                    int t = l.IndexOf("=");
                    return l.Substring(t + 1).Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// When no section has the key, the line goes into the last section enumerated. With no
        /// sections, nothing is stored.
        /// </summary>
        public void SetValue(string key, string val)
        {
            IniSection cur = null;
            foreach (IniSection s in sections.Values)
            {
                cur = s;
                if (s.entries.ContainsKey(key))
                {
                    s.entries[key] = key + " = " + val;
                    return;
                }
            }
            if (cur != null)
            {
                cur.entries.Add(key, key + " = " + val);
            }
        }

        /// <summary>
        /// Unlike Add, IniSection.Merge combines per-extruder and filament values instead of
        /// keeping the first one.
        /// </summary>
        public void Merge(IniFile f, int extruder = -1)
        {
            foreach (IniSection s in f.sections.Values)
            {
                if (!sections.ContainsKey(s.name))
                {
                    sections.Add(s.name, new IniSection(s.name, this));
                    sections[s.name].Merge(s, extruder);
                }
                else
                {
                    sections[s.name].Merge(s, extruder);
                }
            }
        }

        public void Flatten()
        {
            IniSection master = sections[""];
            LinkedList<IniSection> toRemove = new LinkedList<IniSection>();
            foreach (IniSection s in sections.Values)
            {
                if (s.name == "")
                {
                    continue;
                }
                // addLine keeps the first line per key, so root values beat section values and
                // earlier sections beat later ones.
                foreach (string l in s.entries.Values)
                {
                    master.addLine(l);
                }
                toRemove.AddLast(s);
            }
            // Removal waits until after the loop, because the dictionary cannot change while it is
            // being enumerated.
            foreach (IniSection s in toRemove)
            {
                sections.Remove(s.name);
            }
        }

        public void Write(string path, bool writeSectionNames=true)
        {
            LinkedList<string> save = new LinkedList<string>();
            foreach (IniSection s in sections.Values)
            {
                if (s.name != "" & writeSectionNames)
                {
                    save.AddLast("[" + s.name + "]");
                }
                foreach (string l in s.entries.Values)
                {
                    int pos = l.IndexOf('\n');
                    if (pos < 0)
                    {
                        save.AddLast(l);
                    }
                    else
                    {
                        // A value containing a newline is written as a triple-quoted block. Its
                        // '\r' characters and outer whitespace are removed, and it is split at
                        // each '\n'. This mirrors what Read parses.
                        pos = l.IndexOf('=');
                        string key = l.Substring(0, pos).Trim();
                        string[] lines = l.Substring(pos + 1).Replace("\r", "").Trim().Split(new char[] { '\n' });
                        save.AddLast(key + " = \"\"\"");
                        foreach (string ll in lines)
                        {
                            save.AddLast(ll);
                        }
                        save.AddLast("\"\"\"");
                    }
                }
            }
            File.WriteAllLines(path, save.ToArray());
        }
    }
}
