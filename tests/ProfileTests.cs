/*
 * Checks the profile reader and the text table. Each IniFile fact writes its text to a temporary
 * file, reads it and asserts what reading, writing back, inheriting, merging and condition
 * matching yield; the last fact switches languages on the shared window and counts languageChanged
 * events.
 */
using System.IO;
using PelneVio.utils;
using Xunit;

namespace PelneVio.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// The same name gives the same path, so the merge test can read e1.ini again by name.
        /// </summary>
        private static IniFile Read(string name, string text)
        {
            string path = Host.Temp(name);
            File.WriteAllText(path, text);
            IniFile ini = new IniFile();
            ini.Read(path);
            return ini;
        }

        [Fact]
        public void ReadsCommentsSectionsAndBlocksAndWritesThemBack()
        {
            // The repeated [printer:A] header is expected to keep the first name, A; the
            // triple-quoted block keeps its ; and # lines as text.
            IniFile ini = Read("profile.ini", "# comment\ntop = 1\n[printer:A]\nname = A\nstart_gcode = \"\"\"\nG28 ; home\n# kept\n\"\"\"\n[printer:A]\nname = B\n");
            Assert.Equal("1", ini.sections[""].StringValue("top"));
            Assert.Equal("A", ini.sections["printer:A"].StringValue("name"));
            // Appending \r\n to match checks that the block's lines are joined with \r\n, without
            // a final line break.
            Assert.Equal("G28 ; home\r\n# kept\r\n", ini.sections["printer:A"].StringValue("start_gcode") + "\r\n");
            string copy = Host.Temp("copy.ini");
            ini.Write(copy);
            IniFile back = new IniFile();
            back.Read(copy);
            Assert.Equal(ini.sections["printer:A"].StringValue("start_gcode"), back.sections["printer:A"].StringValue("start_gcode"));
            Assert.Equal("1", back.GetValue("top"));
        }

        [Fact]
        public void InheritsResolveThroughParentsWithTheChildsValuesFirst()
        {
            IniFile ini = Read("inherit.ini", "[print:Base]\na = base\nb = base\nc = base\n[print:Common]\ninherits = Root\nb = common\n[print:Root]\nd = root\n"
                + "[print:Fine]\ninherits = Base; Common; Missing\na = fine\n[plain]\ninherits = Base\n");
            // Expected: Fine's own a wins, b comes from the later parent Common rather than Base,
            // c from Base and d from Common's own parent Root; Missing is skipped and the inherits
            // key is removed. [plain], with no type prefix, keeps its inherits line.
            ini.ResolveInherits();
            IniSection fine = ini.sections["print:Fine"];
            Assert.Equal("fine", fine.StringValue("a"));
            Assert.Equal("common", fine.StringValue("b"));
            Assert.Equal("base", fine.StringValue("c"));
            Assert.Equal("root", fine.StringValue("d"));
            Assert.Null(fine.StringValue("inherits"));
            Assert.Equal("Base", ini.sections["plain"].StringValue("inherits"));
        }

        [Fact]
        public void PerExtruderValuesAddMergeAndFlatten()
        {
            IniFile first = Read("e1.ini", "[print]\nretract_length = 0.8,1.5\ntemperature = 210\nstart_filament_gcode = M1\nlayer = 0.2\n");
            IniFile second = Read("e2.ini", "[print]\nretract_length = 1.0\ntemperature = 215\nstart_filament_gcode = M2\nlayer = 0.3\n[new]\nx = 1\n");
            IniSection print = first.sections["print"];
            // Merging as extruder 2 appends to the retract list, joins temperatures with a comma
            // and filament G-code with ;, keeps the first layer value and adds the new section;
            // entries hold the whole key=value text.
            first.Merge(second, 2);
            Assert.Equal("retract_length=0.8,1.5,1.0", print.entries["retract_length"]);
            Assert.Equal("210,215", print.StringValue("temperature"));
            Assert.Equal("M1;M2", print.StringValue("start_filament_gcode"));
            Assert.Equal("0.2", print.StringValue("layer"));
            Assert.Equal("1", first.sections["new"].StringValue("x"));

            IniFile single = new IniFile();
            // Reading with 0 keeps only the first list item; adding the *,1.2 list with -2 is
            // expected to give 0.8,1.2,0.8.
            single.Read(Host.Temp("e1.ini"), 0);
            Assert.Equal("retract_length=0.8", single.sections["print"].entries["retract_length"]);
            single.Add(Read("fill.ini", "[print]\nretract_length=*,1.2\n"), -2);
            Assert.Equal("retract_length=0.8,1.2,0.8", single.sections["print"].entries["retract_length"]);

            first.Flatten();
            Assert.Single(first.sections);
            Assert.Equal("0.2", first.GetValue("layer"));
        }

        [Fact]
        public void TypedValuesTakeDefaultsAndIndexes()
        {
            IniSection s = Read("typed.ini", "[p]\nnozzle_diameter = 0.4, 0.6\nflag = True\nempty =\n").sections["p"];
            // [1] picks the second item and an index past the end gives 0; num_extruders, absent
            // from the file, is expected as 2, the nozzle count. An empty value takes the default
            // and stores it back as "empty = 7".
            Assert.Equal(0.6, s.GetDoubleValue("nozzle_diameter[1]"));
            Assert.Equal(0, s.GetDoubleValue("nozzle_diameter[5]"));
            Assert.Equal("2", s.StringValue("num_extruders"));
            Assert.True(s.BoolValue("flag"));
            Assert.Equal(7, s.IntValue("empty", 7));
            Assert.Equal("empty = 7", s.entries["empty"]);
            Assert.Equal(2.5f, s.FloatValue("missing", 2.5f));
            Assert.Equal("0", new IniSection("", null).StringValue("single_extruder_multi_material"));
        }

        [Fact]
        public void PrinterConditionsCombineAndCompare()
        {
            IniSection s = Read("cond.ini", "[p]\nprinter_model = MK3S\nbed = 250\nname = \"Big (2)\"\nzero = 0\nheated = 0,1\n").sections["p"];
            // Expected: =~ and !~ match without regard to case (mk3.* matches MK3S), a comparison
            // with a non-number is false, a missing key fails a regex yet equals 0, an unparsable
            // condition counts as matching, and heated[1] reads the second list item without
            // adding an entry.
            Assert.True(s.MatchesPrinterCondition("printer_model =~ /MK3.*/ and bed >= 250"));
            Assert.False(s.MatchesPrinterCondition("printer_model !~ /mk3.*/"));
            Assert.True(s.MatchesPrinterCondition("bed < 100 or bed > 200"));
            Assert.False(s.MatchesPrinterCondition("bed > 200 and (bed < 100 or printer_model == MK2)"));
            Assert.True(s.MatchesPrinterCondition("(bed == 250) and bed != 1 and !zero"));
            Assert.False(s.MatchesPrinterCondition("bed >= big"));
            Assert.False(s.MatchesPrinterCondition("missing =~ /x/"));
            Assert.True(s.MatchesPrinterCondition("missing == 0"));
            Assert.True(s.MatchesPrinterCondition("@@@"));
            Assert.True(s.MatchesPrinterCondition("heated[1]") && !s.MatchesPrinterCondition("heated[0]"));
            Assert.False(s.entries.ContainsKey("heated[1]"));
        }

        [Fact]
        public void SplitStringKeepsQuotedSeparatorsAndInnerEmptyPieces()
        {
            // The quotes keep the ; inside b;c and are dropped, the empty piece between ;; stays,
            // and the trailing ; gives no piece.
            Assert.Equal(new[] { "a", "b;c", "", "d" }, IniFile.SplitString("a;\"b;c\";;d;", ';'));
        }

        [Fact]
        public void TextsFillArgumentsAndFollowTheSelectedLanguage()
        {
            MainWindow w = Host.Window;
            int changed = 0;
            System.Action count = () => changed++;
            w.languageChanged += count;
            try
            {
                Assert.Equal("Group 3", Trans.T1("L_OBJECT_GROUP_%", "3"));
                // An unknown code changes nothing and raises no event; de raises exactly one, and
                // by then the window's button already shows the German text.
                Trans.SelectByCode("xx");
                Assert.Equal(0, changed);
                Trans.SelectByCode("de");
                Assert.Equal(1, changed);
                Assert.Equal("Gruppe 3", Trans.T1("L_OBJECT_GROUP_%", "3"));
                Assert.Equal("Leeren", w.buttonClear.Text);
                Assert.Equal("NO_SUCH_KEY", Trans.T("NO_SUCH_KEY"));
            }
            finally
            {
                // Back to English, so later tests, such as the one expecting the literal "Printer
                // bed full" title, see English texts.
                Trans.SelectByCode("en");
                w.languageChanged -= count;
            }
        }
    }
}
