/*
 * Drives Program.Main in-process with redirected console writers. It checks exit codes, standard
 * output and standard error for the convert, print and table commands and for each failure reason.
 * Success cases read sample.met from the working directory; failure cases write throwaway files
 * into the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MetToXML.Tests
{
    /// <summary>
    /// Every test that swaps Console's writers is in this class, since xunit runs classes in parallel.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Captures both streams only after Main returns, and restores the previous writers in
        /// finally even if Main throws, so other tests see the real console.
        /// </summary>
        static int Run(out string output, out string error, params string[] args)
        {
            StringWriter standardOutput = new StringWriter();
            StringWriter errorOutput = new StringWriter();
            TextWriter oldOut = Console.Out;
            TextWriter oldError = Console.Error;
            Console.SetOut(standardOutput);
            Console.SetError(errorOutput);
            try
            {
                int exitCode = Program.Main(args);
                output = standardOutput.ToString();
                error = errorOutput.ToString();
                return exitCode;
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        [Fact]
        public void ConvertWritesConditionActionXml()
        {
            Assert.Equal(0, Run(out string output, out string error, "sample.met"));

            Assert.Equal("", error);
            XElement[] rows = XDocument.Parse(output).Root.Elements("table").ToArray();
            Assert.Equal(2, rows.Length);
            Assert.Equal(new[] { "Always", "ChatCommand", "0", "/say hello", "Default" }, rows[0].Elements().Select(e => e.Value));
            // The second row's Multiple action is flattened to Name{value} pairs, and its
            // condition data shows as eight hex digits.
            Assert.Equal(new[] { "LandBlockE", "Multiple", "12345678", "ChatCommand{/say bye}SetState{Next}", "Default" }, rows[1].Elements().Select(e => e.Value));
        }

        [Fact]
        public void PrintWritesParsedTable()
        {
            Assert.Equal(0, Run(out string output, out string error, "print", "sample.met"));

            Assert.Equal("", error);
            Assert.StartsWith("Meta File: sample.met\nMeta Version: 1\nTable:\n", output);
            Assert.Contains("\tColumn Names: CType, AType, CData, AData, State\n", output);
            // Print writes each row's cells tab-separated with a trailing tab, using raw type
            // numbers rather than the names the converter produces.
            Assert.Contains("\n1\t2\t0\t/say hello\tDefault\t\n", output);
        }

        [Fact]
        public void TableWritesWholeTreeToFile()
        {
            string outputFile = Path.GetTempFileName();
            // table mode prints nothing to either stream; the file holds cols and rows, and the
            // second row's cell carries its nested action table as a table element.
            Assert.Equal(0, Run(out string output, out string error, "table", "sample.met", outputFile));

            Assert.Equal("", output + error);
            XElement table = XDocument.Load(outputFile).Root;
            Assert.Equal(new[] { "CType", "AType", "CData", "AData", "State" }, table.Element("cols").Elements("col").Select(e => e.Value));
            XElement nested = table.Element("rows").Elements("row").ElementAt(1).Element("table");
            Assert.Equal("/say bye", nested.Descendants("string").First().Value);
        }

        [Theory]
        [InlineData("missing.met", null, "Unable to find file: missing.met")]
        [InlineData("version.met", "v1\nTABLE\n", "Could not read version header: v1")]
        [InlineData("index.met", "1\nTABLE\n1\nState\nx\n", "Unable to read column isIndexed value at column #0 in table")]
        [InlineData("type.met", "1\nTABLE\n1\nState\nn\n1\nq\n", "Something went wrong parsing child table row, unknown type maybe: q")]
        public void ConvertFailsWithReason(string file, string content, string reason)
        {
            string path = Path.Combine(Path.GetTempPath(), file);
            // Deleting first lets missing.met fail on absence, and keeps files left by earlier
            // runs out of the other cases.
            File.Delete(path);
            if (content != null)
                File.WriteAllText(path, content);

            Assert.Equal(1, Run(out string output, out string error, path));

            // No '<' on standard output means no partial XML was printed before the failure.
            Assert.DoesNotContain("<", output);
            // Expected reasons name the bare file, so it is swapped for the full temp path; the
            // reason must be the only error output.
            Assert.Equal(reason.Replace(file, path) + "\n", error);
        }
    }
}
