/*
 * Runs the benchmark's Start from end to end in a fresh temporary folder and checks what it
 * prints, logs and leaves on disk. Run prepares the folder, points the working directory and
 * Console.Out at it and the capture buffer, and restores both afterwards. AssertRun checks the
 * Start line and then each timing line in order. The first test also reopens the finished table
 * through the runtime stub to check its header, its first record and each tag's top record. The
 * second test seeds an earlier log and junk files under the table and bag names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using XSharp;
using Xunit;
using RT = XSharp.RT.Functions;

namespace XBPerf.Tests
{
    public class BenchmarkRunTests
    {
        /// <summary>
        /// These are line prefixes in the order the run writes them; the ".*" in AssertRun takes
        /// whatever follows each prefix, such as a record count.
        /// </summary>
        private static readonly string[] Timings = { "Append of 50000 records:", "Reindex of 50000 records:", "Seek of", "Update of", "Sequential read of", "Index read of", "Total time used for 50000 records:" };

        /// <summary>Runs Start in a fresh folder that prepare has filled; returns the folder and the console's lines.</summary>
        private static (string Folder, string[] Console) Run(Action<string> prepare)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            prepare(folder);
            string before = Environment.CurrentDirectory;
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                // The working directory and Console.Out are process-wide, so the finally block
                // puts both back even when Start throws.
                Environment.CurrentDirectory = folder;
                Console.SetOut(output);
                XBPerfXS.Exe.Functions.Start();
            }
            finally
            {
                Console.SetOut(console);
                Environment.CurrentDirectory = before;
            }
            // Splitting on both '\r' and '\n' with empty entries removed drops the blank lines, so
            // CRLF output gives one entry per text line.
            return (folder, output.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Blank lines are dropped here too, so log and console lines can be compared one for one.
        /// </summary>
        private static string[] LogLines(string folder) => File.ReadAllLines(Path.Combine(folder, "XBPerf.log")).Where(line => line != "").ToArray();

        /// <summary>The Start line, then each timing in order.</summary>
        private static void AssertRun(string[] lines)
        {
            Assert.Matches(@"^Start \d\d/\d\d/\d{4} \d\d:\d\d:\d\d$", lines[0]);
            // Exactly one line per timing plus the Start line is expected, so any extra or missing
            // line fails.
            Assert.Equal(Timings.Length + 1, lines.Length);
            for (int i = 0; i < Timings.Length; i++)
            {
                Assert.Matches("^" + Regex.Escape(Timings[i]) + @".* \d+\.\d\d seconds$", lines[i + 1]);
            }
        }

        [Fact]
        public void WholeRunLogsEveryTimingAndLeavesTableAndOrders()
        {
            (string folder, string[] console) = Run(folder => { });

            Assert.Equal("XBPerf - measure the xBase performance. (c) Jan Example 1994-2010", console[0]);
            AssertRun(console[1..]);
            // The log must hold the same lines as the console after the banner at index 0, so with
            // no earlier log it holds only this run.
            Assert.Equal(console[1..], LogLines(folder));
            byte[] table = File.ReadAllBytes(Path.Combine(folder, "XBPerf.DBF"));
            Assert.Equal(50000, BitConverter.ToInt32(table, 4));
            string field3 = string.Concat(Enumerable.Range(33, 100).Select(code => (char)code));
            // The header length at bytes 8 and 9 is where record 1 starts. The 131 expected bytes
            // begin with the blank deletion byte and end with the 100 characters coded 33 to 132.
            Assert.Equal("      49999         1         1" + field3, Encoding.Latin1.GetString(table, BitConverter.ToUInt16(table, 8), 131));
            RT.DbUseArea(new __Usual[] { true, "DBFCDX", Path.Combine(folder, "XBPerf.DBF"), "CHECK", true, false });
            try
            {
                // Under ORDER1 the lowest key belongs to the last record, 50000; under the other
                // two tags it belongs to record 1.
                foreach ((string order, uint first) in new[] { ("ORDER1", 50000u), ("ORDER2", 1u), ("ORDER3", 1u) })
                {
                    RT.OrdSetFocus(new __Usual[] { order });
                    RT.DbGoTop();
                    Assert.Equal(first, RT.RecNo());
                }
            }
            finally
            {
                // The area is closed in finally so the table file is released before the folder is
                // deleted.
                RT.DbCloseArea();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RunAppendsToEarlierLogAndErasesStaleFiles()
        {
            (string folder, string[] console) = Run(folder =>
            {
                // This earlier line must stay first in the log, followed by this run's lines.
                File.WriteAllText(Path.Combine(folder, "XBPerf.log"), "Start 01/02/2025 03:04:05\r\n");
                // These files hold text that is not a table or a bag; the run has to replace them
                // rather than read them in order to log every timing.
                File.WriteAllText(Path.Combine(folder, "XBPerf.DBF"), "no table");
                File.WriteAllText(Path.Combine(folder, "XBPerf.CDX"), "no index");
            });

            string[] log = LogLines(folder);
            Assert.Equal("Start 01/02/2025 03:04:05", log[0]);
            AssertRun(log[1..]);
            Directory.Delete(folder, true);
        }
    }
}
