/*
 * Checks Converter end to end by writing a temporary .met file, converting it and reading the XML
 * rows back. Each test passes raw token lines: a type tag such as i, s, d, ba or TABLE, followed
 * by its value. Each row gives condition type, action type, condition data, action data and state,
 * in that order. The expected strings show how typed and nested data are flattened into a single
 * text field.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MetToXML.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// Writes a .met file whose main table has the five columns Converter reads, with the given
        /// rows as cell lines, converts it and returns the "table" elements, one per row.
        /// </summary>
        static XElement[] Convert(int rowCount, params string[] rowLines)
        {
            string path = Path.GetTempFileName();
            // Version 1, a TABLE of five columns, their names, one isIndexed flag per column, then
            // the row count; rowCount must agree with the number of rows in rowLines.
            string[] header = { "1", "TABLE", "5", "CType", "AType", "CData", "AData", "State", "n", "n", "n", "n", "n", rowCount.ToString() };
            File.WriteAllText(path, string.Join("\n", header.Concat(rowLines)) + "\n");

            Converter converter = new Converter(path);
            Assert.True(converter.Convert(), converter.LastError);
            // The root holds one "table" element per converted row, so rows[i] lines up with the
            // i-th row passed in.
            return XDocument.Parse(converter.XML).Root.Elements("table").ToArray();
        }

        static string Field(XElement row, string name)
        {
            return row.Element(name).Value;
        }

        [Fact]
        public void ActionTablesUnpackByActionType()
        {
            // Row 0 has action type 3 with a two-row key/value table; each key is an action type
            // and each value a string or a further table, so the output is Name{value} pairs, with
            // the table values joined by ';'. Row 1 uses action type 12 with a one-row table, and
            // only its value, 5, remains.
            XElement[] rows = Convert(2,
                // Multiple: one action with a scalar value, one with a table value
                "i", "1", "i", "3", "i", "0",
                "TABLE", "2", "K", "V", "n", "n", "2",
                "i", "2", "s", "/say hi",
                "i", "12", "TABLE", "2", "K", "V", "n", "n", "2", "s", "a", "s", "Loot", "s", "b", "s", "true",
                "s", "Default",
                // Any other action with a table value is flattened
                "i", "1", "i", "12", "i", "0",
                "TABLE", "2", "K", "V", "n", "n", "1", "s", "a", "i", "5",
                "s", "Default");

            Assert.Equal("ChatCommand{/say hi}SetVTOption{Loot;true}", Field(rows[0], "Action_x0020_Data"));
            Assert.Equal("5", Field(rows[1], "Action_x0020_Data"));
        }

        [Fact]
        public void GroupedConditionsNestWithHexLandIds()
        {
            // Condition type 2 renders as All and holds type/data pairs; entry 3 nests another
            // table shown as Any{...}, whose inner entries read "Name: {data}" while top-level
            // entries read "Name{data}". Types 18 and 17 print their integers as eight uppercase
            // hex digits.
            XElement[] rows = Convert(1,
                "i", "2", "i", "1", "TABLE", "2", "K", "V", "n", "n", "3",
                "i", "1", "i", "0",
                "i", "3", "TABLE", "2", "K", "V", "n", "n", "3",
                    "i", "21", "TABLE", "2", "K", "V", "n", "n", "1", "i", "4", "s", "hi",
                    "i", "18", "i", "168496141",
                    "i", "13", "TABLE", "2", "K", "V", "n", "n", "2", "s", "Count", "i", "3", "s", "Distance", "i", "10",
                "i", "17", "i", "305419896",
                "s", "Next", "s", "Default");

            Assert.Equal("All", Field(rows[0], "Condition_x0020_Type"));
            Assert.Equal("Always{0}Any{Not: {ChatMessage: {hi}}LandCellE: {0A0B0C0D}MonsterCountWithinDistance: {3;10}}LandBlockE{12345678}",
                Field(rows[0], "Condition_x0020_Data"));
        }

        [Fact]
        public void ByteArrayReadsItsLengthInCharacters()
        {
            // A zero-length byte array under condition type 4 gives [None]. The action's length 6
            // counts "ab", a newline, "cd" and a newline, so exactly two lines are consumed before
            // the state string.
            XElement[] rows = Convert(1,
                "i", "4", "i", "2", "ba", "0", "ba", "6", "ab", "cd", "s", "Default");

            Assert.Equal("[None]", Field(rows[0], "Condition_x0020_Data"));
            Assert.Equal("ab\ncd\n", Field(rows[0], "Action_x0020_Data"));
            Assert.Equal("Default", Field(rows[0], "State"));
        }

        [Fact]
        public void EmptyStringDataConverts()
        {
            // Empty s values still produce empty elements in their own positions. Row 1 shows
            // action type 1 as SetState and its integer data 0 written as "0".
            XElement[] rows = Convert(2,
                "i", "4", "i", "2", "s", "", "s", "", "s", "Default",
                "i", "1", "i", "1", "i", "0", "s", "Next", "s", "Default");

            Assert.Equal(new[] { "ChatMessage", "ChatCommand", "", "", "Default" }, rows[0].Elements().Select(e => e.Value));
            Assert.Equal(new[] { "Always", "SetState", "0", "Next", "Default" }, rows[1].Elements().Select(e => e.Value));
        }

        [Fact]
        public void DoubleDataReadsAndWritesDotDecimalsInAnyCulture()
        {
            CultureInfo oldCulture = CultureInfo.CurrentCulture;
            // German culture uses a comma as the decimal separator, so "1.5" only survives if
            // parsing and formatting ignore the current culture; finally restores the thread's
            // culture for later tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                XElement[] rows = Convert(1,
                    "i", "7", "i", "1", "d", "1.5", "s", "Next", "s", "Default");

                Assert.Equal("1.5", Field(rows[0], "Condition_x0020_Data"));
            }
            finally
            {
                CultureInfo.CurrentCulture = oldCulture;
            }
        }
    }
}
