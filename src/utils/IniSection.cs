/*
 * Stores one section's lines by key, with the whole "key = value" text as each entry, and
 * interprets them as settings. Readers parse the text after the first '='. They can index comma
 * lists with key[n] and fall back to a small default table. The typed getters also write their
 * default back when a value is missing. Merge and addLine build per-extruder lists in which '*'
 * marks an unfilled slot. MatchesPrinterCondition evaluates condition expressions against the
 * stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PelneVio.basic;

namespace PelneVio.utils
{
    public class IniSection
    {
        public string name;
        public IniFile file;
        /// <summary>
        /// Each value is the whole line, for example "layer_height = 0.2", so every reader strips
        /// the text up to the first '='.
        /// </summary>
        public Dictionary<string, string> entries;

        public IniSection(string _name, IniFile _file) {
            entries = new Dictionary<string, string>();
            name = _name;
            file = _file;
        }

        /// <summary>
        /// Adds the line if the key is new. For per extruder keys and a positive extruder
        /// only the first value of the line is stored.
        /// If extruder = -2 then the * is replaced by the first entry of the existing value.
        /// </summary>
        /// <param name="l">String with key = value</param>
        /// <param name="extruder">Positive extruder or -2 to replace * by the first entry.</param>
        /// <returns>Name of the key</returns>
        public string addLine(string l, int extruder = -1)
        {
            // The line must contain '=', or this Substring call throws.
            int t = l.IndexOf('=');
            string key = l.Substring(0, t).Trim();
            // These keys hold one comma-separated value per extruder.
            bool append = (key == "pressure_advance" || key == "retract_before_travel" || key == "retract_layer_change" || key == "retract_length"
                || key == "retract_lift" || key == "retract_restart_extra" || key == "retract_speed" || key == "wipe");
            // With extruder -2, an existing entry is rewritten rather than kept. For example,
            // stored "retract_length = 1,*" and l "retract_length = *" give a[0] = 1, so the
            // result is "retract_length = 1,1". A missing key stays missing.
            if (append && extruder == -2)
            {
                if (!entries.ContainsKey(key))
                {
                    return key;
                }
                string s = entries[key];
                int t2 = s.IndexOf('=');
                string[] a = s.Substring(t2 + 1).Trim().Split(new char[] { ',' });
                entries[key] = l.Replace("*", a[0]) + "," + a[0];
                return key;
            }
            if (!entries.ContainsKey(key))
            {
                // Only the first listed value is kept, with no spaces: "retract_length = 1.5, 2"
                // becomes "retract_length=1.5".
                if (append && extruder >= 0)
                {
                    string[] a = l.Substring(t + 1).Trim().Split(new char[] { ',' });
                    entries[key] = key + "=" + a[0];
                }
                else
                {                    
                    entries.Add(key, l);
                }
            }
            return key;
        }

        /// <summary>
        /// Like addLine without the per-extruder rules: the line is stored only for a new key, so
        /// earlier values win.
        /// </summary>
        public string AddIfNew(string l)
        {
            int t = l.IndexOf('=');
            string key = l.Substring(0, t).Trim();
            if (!entries.ContainsKey(key))
            {
                entries.Add(key, l);
            }
            return key;
        }

        public void AddSectionIfNew(IniSection s)
        {
            if (s == null)
            {
                return;
            }
            foreach (string line in s.entries.Values)
            {
                AddIfNew(line);
            }
        }
        /// <summary>
        /// Used to grow multi-line values. The key must already exist, or the += throws.
        /// </summary>
        public void AppendToKey(string key, string append)
        {
            entries[key]+=append;
        }

        /// <summary>
        /// Splits at the first occurrence of op. isNumeric is decided before the quotes are
        /// stripped, so 5 compares as a number while "5" compares as the text 5.
        /// </summary>
        private bool SplitOperator(string op, string line, out string key, out string value, out bool isNumeric)
        {
            int idx = line.IndexOf(op);
            if (idx < 0)
            {
                key = "";
                value = "";
                isNumeric = false;
                return false;
            }
            key = line.Substring(0, idx).Trim();
            value = line.Substring(idx + op.Length).Trim();
            double d;
            isNumeric = double.TryParse(value, out d);
            if (value.StartsWith("\"") && value.EndsWith("\""))
            {
                value = value.Substring(1, value.Length - 2);
            }
            return true;
        }

        public bool MatchesSingleCondition(string cond)
        {
            try
            {
                cond = cond.Trim();
                string key, value;
                bool isNumeric;
                string printerValue;
                // Operators are tried in a fixed order. " or " comes first, so each side is
                // evaluated separately. Two-character operators come before '>' and '<', so "x >=
                // 2" is not split at '>'.
                if (SplitOperator(" or ", cond, out key, out value, out isNumeric))
                {
                    return MatchesSingleCondition(key) || MatchesSingleCondition(value);
                }
                if (SplitOperator("=~", cond, out key, out value, out isNumeric))
                {
                    Regex re = new Regex(value.Substring(1, value.Length - 2), RegexOptions.IgnoreCase);
                    printerValue = StringValue(key);
                    if (printerValue == null)
                    {
                        return false;
                    }
                    return re.IsMatch(printerValue);
                }
                if (SplitOperator("!~", cond, out key, out value, out isNumeric))
                {
                    Regex re = new Regex(value.Substring(1, value.Length - 2), RegexOptions.IgnoreCase);
                    printerValue = StringValue(key);
                    if (printerValue == null)
                    {
                        return false;
                    }
                    return !re.IsMatch(printerValue);
                }
                if (SplitOperator("==", cond, out key, out value, out isNumeric))
                {
                    if (isNumeric)
                    {
                        // GetDoubleValue accepts key[n] and returns 0 for a missing or
                        // out-of-range entry.
                        return GetDoubleValue(key) == NumberConversion.ToDouble(value);
                    }
                    else
                    {
                        return GetStringValue(key) == value;
                    }
                }
                if (SplitOperator("!=", cond, out key, out value, out isNumeric))
                {
                    if (isNumeric)
                    {
                        return GetDoubleValue(key) != NumberConversion.ToDouble(value);
                    }
                    else
                    {
                        return GetStringValue(key) != value;
                    }
                }
                if (SplitOperator(">=", cond, out key, out value, out isNumeric))
                {
                    if (isNumeric)
                    {
                        return GetDoubleValue(key) >= NumberConversion.ToDouble(value);
                    }
                    else
                    {
                        // Ordering operators need a numeric right side. Otherwise the term is
                        // false.
                        return false;
                    }
                }
                if (SplitOperator("<=", cond, out key, out value, out isNumeric))
                {
                    if (isNumeric)
                    {
                        return GetDoubleValue(key) <= NumberConversion.ToDouble(value);
                    }
                    else
                    {
                        return false;
                    }
                }
                if (SplitOperator(">", cond, out key, out value, out isNumeric))
                {
                    if (isNumeric)
                    {
                        return GetDoubleValue(key) > NumberConversion.ToDouble(value);
                    }
                    else
                    {
                        return false;
                    }
                }
                if (SplitOperator("<", cond, out key, out value, out isNumeric))
                {
                    if (isNumeric)
                    {
                        return GetDoubleValue(key) < NumberConversion.ToDouble(value);
                    }
                    else
                    {
                        return false;
                    }
                }
                // Negation is reached only when no operator matched, so it applies to bare terms
                // such as !key or !True.
                if (cond.StartsWith("!"))
                {
                    return !MatchesSingleCondition(cond.Substring(1));
                }

                // These literals include the "True" and "False" that MatchesPrinterCondition puts
                // in place of evaluated groups.
                if (cond == "True" || cond == "true" || cond == "1")
                {
                    return true;
                }
                if (cond == "False" || cond == "false" || cond == "0")
                {
                    return false;
                }
                // Else must be a string or a number
                printerValue = GetStringValue(cond);
                // A bare key holds when its value parses to a nonzero integer. Built-in defaults
                // count, so single_extruder_multi_material with no entry gives "0" and is false.
                if (printerValue != null && printerValue.Length > 0)
                {
                    return NumberConversion.ToInteger(printerValue) != 0;
                }
                // An empty value with no default ends here, and so does any exception thrown
                // above. Both leave the condition true.
                Console.WriteLine("Unparsable condition:" + cond);
            }
            catch
            {
            }
            return true;
        }

        public bool MatchesPrinterCondition(string cond)
        {
            /* Condition is of form key1 > key2 and key3 != key4 or ...
             * and terms can be grouped with ( ) */
            cond = cond.Trim();
            int t = 0;
            int cnt = 0;
            bool quote = false;
            int bstart = -1, bend = -1;
            StringBuilder reduced = new StringBuilder();
            // Each top-level (...) group is evaluated recursively and replaced by " True " or "
            // False ", while text outside groups is copied. For example, "(a or b) and c > 1"
            // becomes " True  and c > 1" when a or b holds.
            while (t < cond.Length)
            {
                char c = cond[t++];
                // Slash pairs mark regex literals, so parentheses between them are not treated as
                // groups.
                if (c == '/')
                {
                    quote = !quote;
                }
                if (c == '(' && !quote)
                {
                    if (cnt == 0)
                    {
                        bstart = t - 1;
                    }
                    cnt++;
                }
                else if (c == ')' && !quote)
                {
                    cnt--;
                    if (cnt == 0)
                    {
                        bend = t - 1;
                        reduced.Append(" " + MatchesPrinterCondition(cond.Substring(bstart + 1, bend - bstart - 1)).ToString() + " ");
                    }
                }
                else if (cnt == 0)
                {
                    reduced.Append(c);
                }
            }
            // Once any group has been replaced, the reduced text is evaluated again from the
            // start.
            if (bend != -1)
            {
                return MatchesPrinterCondition(reduced.ToString());
            }
            // "and" is split here, before MatchesSingleCondition splits "or". So "a and b or c"
            // evaluates as a and (b or c), and every and-part must hold.
            string[] conds = cond.Split(new string[] { " and " }, StringSplitOptions.RemoveEmptyEntries);
            if (conds.Length == 1)
            {
                return MatchesSingleCondition(cond);
            }
            foreach (string con in conds)
            {
                if (!MatchesPrinterCondition(con))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For a missing key, the default table is consulted only when def is null. An empty
        /// default then yields null, not "".
        /// </summary>
        public string StringValue(string key, string def = null)
        {
            if (!entries.ContainsKey(key))
            {
                if (def == null)
                {
                    string textValue = GetDefaultKeyValue(key);
                    if (textValue.Length > 0)
                    {
                        return textValue;
                    }
                }
                return def;
            }
            string l = entries[key];
            int t = l.IndexOf('=');
            return l.Substring(t + 1).Trim();
        }

        private void SplitNameIndex(string key, out string name, out int index)
        {
            // "nozzle_diameter[1]" gives name nozzle_diameter and index 1. Without '[' or ']', the
            // whole key is the name and the index is 0.
            int i0 = key.IndexOf('[');
            index = 0;
            if (i0 < 0)
            {
                name = key;
                return;
            }
            name = key.Substring(0, i0);
            int i1 = key.IndexOf(']');
            if (i1 < 0)
            {
                name = key;
                return;
            }
            index = NumberConversion.ToInteger(key.Substring(i0 + 1, i1 - i0 - 1));
        }

        public double GetDoubleValue(string key)
        {
            string name;
            int index;
            SplitNameIndex(key, out name, out index);
            string t = StringValue(name);
            if (t == null || t.Length == 0)
            {
                return 0;
            }
            // With nozzle_diameter = 0.4,0.6, "nozzle_diameter[1]" gives 0.6 and
            // "nozzle_diameter[2]" gives 0.
            string[] p = t.Split(new char[] { ',' });
            if (index < 0 || index >= p.Length)
            {
                return 0;
            }
            return NumberConversion.ToDouble(p[index].Trim());
        }
        /// <summary>
        /// Any key not handled here gives "". num_extruders counts the nozzle_diameter entries, so
        /// "0.4,0.4,0.4" gives "3". With no nozzle_diameter entry, its default 0.4 gives "1".
        /// </summary>
        public string GetDefaultKeyValue(string key)
        {
            if (key == "nozzle_diameter")
            {
                return "0.4";
            }
            if (key == "single_extruder_multi_material")
            {
                return "0";
            }
            if (key == "num_extruders")
            {
                string tx = StringValue("nozzle_diameter");
                if (tx != null)
                {
                    return tx.Split(new char[] { ',' }).Length.ToString();
                }
                return "1";
            }
            return "";
        }
        /// <summary>
        /// Returns the value assicoated with the key. Array entries can be accessed
        /// using argument[index] as keyname.
        /// </summary>
        /// <param name="key">Name of the key with optional [index] postfix.</param>
        public string GetStringValue(string key)
        {
            string name;
            int index;
            SplitNameIndex(key, out name, out index);
            string t = StringValue(name);
            if (t == null || t.Length == 0)
            {
                // The default lookup uses the full key, index included, so "nozzle_diameter[3]"
                // with too few entries gives "" rather than "0.4".
                return GetDefaultKeyValue(key);
            }
            string[] p = t.Split(new char[] { ',' });
            if (index < 0 || index >= p.Length)
            {
                return GetDefaultKeyValue(key);
            }
            return p[index].Trim();
        }
        /// <summary>
        /// A missing or empty value is written back as "key = def" before def is returned, so
        /// reading can add a setting. Keys with a built-in default return that default instead of
        /// def.
        /// </summary>
        public double DoubleValue(string key, double def = 0)
        {
            string value = StringValue(key);
            if (value == null || value.Length == 0)
            {
                SetDoubleValue(key, def);
                return def;
            }
            return NumberConversion.ToDouble(value);
        }
        public float FloatValue(string key, float def = 0)
        {
            string value = StringValue(key);
            if (value == null || value.Length == 0)
            {
                SetFloatValue(key, def);
                return def;
            }
            return NumberConversion.ToFloat(value);
        }
        public int IntValue(string key, int def = 0)
        {
            string value = StringValue(key);
            if (value == null || value.Length == 0)
            {
                SetIntValue(key, def);
                return def;
            }
            return NumberConversion.ToInteger(value);
        }
        /// <summary>
        /// format only shapes a value written back for a missing key. Reading goes through
        /// NumberConversion.ToBool.
        /// </summary>
        public bool BoolValue(string key, bool def = false, BooleanFormat form = BooleanFormat.BOOL_True)
        {
            string value = StringValue(key);
            if (value == null || value.Length == 0)
            {
                SetBoolValue(key, def, form);
                return def;
            }
            return NumberConversion.ToBool(value);
        }
        /// <summary>
        /// Replaces any existing line for the key with the normalised form "key = text".
        /// </summary>
        public void SetStringValue(string key, string text)
        {
            entries[key] = key + " = " + text;
        }
        public void SetIntValue(string key, int val)
        {
            SetStringValue(key, NumberConversion.ToString(val));
        }
        public void SetBoolValue(string key, bool val, BooleanFormat format = BooleanFormat.BOOL_True)
        {
            SetStringValue(key, NumberConversion.ToString(val, format));
        }
        public void SetFloatValue(string key, float val)
        {
            SetStringValue(key, NumberConversion.ToString(val));
        }
        public void SetDoubleValue(string key, double val)
        {
            SetStringValue(key, NumberConversion.ToString(val));
        }

        /// <summary>
        /// extruder only selects the slot for per-extruder keys. The other branches ignore it, and
        /// so does a negative extruder, which falls through to keep-existing.
        /// </summary>
        public void Merge(IniSection s, int extruder)
        {
            foreach (string key in s.entries.Keys)
            {
                if (extruder >= 0 && (key == "pressure_advance" || key == "retract_before_travel" || key == "retract_layer_change" || key == "retract_length"
                    || key == "retract_lift" || key == "retract_restart_extra" || key == "retract_speed" || key == "wipe"))
                {
                    int t2 = s.entries[key].IndexOf('=');
                    string[] a = s.entries[key].Substring(t2 + 1).Trim().Split(new char[] { ',' });
                    List<string> dar = new List<string>();
                    if (entries.ContainsKey(key))
                    {
                        t2 = entries[key].IndexOf('=');
                        string[] da = entries[key].Substring(t2 + 1).Trim().Split(new char[] { ',' });
                        dar.AddRange(da);
                    } 
                    // The stored list is padded with '*' up to the slot, and the slot gets the
                    // first incoming value. For example, stored "retract_length=1", extruder 2 and
                    // incoming "retract_length = 3" give "retract_length=1,*,3".
                    while (dar.Count <= extruder)
                    {
                        dar.Add("*");
                    }
                    dar[extruder] = a[0];
                    entries[key] = key + "=" + String.Join(",", dar);
                }
                else if(key == "extrusion_multiplier" || key == "filament_diameter" || key == "first_layer_temperature" || key == "filament_cost" || key=="temperature" || (key.StartsWith("filament_") && s.entries[key].IndexOf('"')<0) ||
                    key == "max_fan_speed" || key == "min_fan_speed" || key == "min_print_speed" || key == "slowdown_below_layer_time" || key == "fan_always_on" ||
                    key == "fan_below_layer_time" || key=="cooling" || key == "bed_temperature" || key == "bridge_fan_speed" || key == "disable_fan_first_layers" ||
                    key == "first_layer_bed_temperature" || key == "full_fan_speed_layer")
                {
                    // This applies whatever the extruder. An existing entry gets the incoming
                    // value appended after a comma, so "temperature = 210" merged with
                    // "temperature = 215" becomes "temperature = 210,215".
                    if (entries.ContainsKey(key))
                    {
                        string add = s.entries[key];
                        int idx = add.IndexOf('=');
                        if (idx >= 0)
                        {
                            add = add.Substring(idx+1).Trim();
                        }
                        entries[key] += "," + add;
                    }
                    else
                    {
                        entries.Add(key, s.entries[key]);
                    }
                }
                else if (key == "end_filament_gcode" || key == "start_filament_gcode" || key == "filament_notes" || key.StartsWith("filament_"))
                {
                    // Filament G-code, notes and quoted filament_ values are joined with ';'
                    // instead of ','.
                    if (entries.ContainsKey(key))
                    {
                        string add = s.entries[key];
                        int idx = add.IndexOf('=');
                        if (idx >= 0)
                        {
                            add = add.Substring(idx + 1).Trim();
                        }
                        entries[key] += ";" + add;
                    }
                    else
                    {
                        entries.Add(key, s.entries[key]);
                    }
                }
                else if(!entries.ContainsKey(key))
                {
                    // Any other key keeps its existing value, and s only fills in missing keys.
                    entries.Add(key, s.entries[key]);
                }
            }
        }
    }
}
