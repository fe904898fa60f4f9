using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LordaRio.ServiceClasses;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>
    /// Console recovery as a user starts it (Program.Run with the split command line), behind the
    /// licence check, on the stand-in engines' example files.
    /// </summary>
    public class ConsoleJobTests
    {
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "data");

        /// <summary>
        /// A fresh folder holding a copy of the mail example, written the way the console reads
        /// paths (with backslashes).
        /// </summary>
        private static string NewSource(out string folder)
        {
            folder = Path.Combine(TestEnvironment.Home, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "in"));
            File.Copy(Path.Combine(Data, "standin-mail.edb"), Path.Combine(folder, "in", "standin-mail.edb"));
            return Win(Path.Combine(folder, "in", "standin-mail.edb"));
        }

        private static string Win(string path)
        {
            return path.Replace('/', '\\');
        }

        private static int Start(string commandLine, out string output)
        {
            TestLicence.PassedCheck();
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            var startup = new StartupState();
            try
            {
                return Program.Run(UGStartup.ParseCommandLine("LordaRio.exe " + commandLine));
            }
            finally
            {
                startup.Dispose();
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
            }
        }

        [Fact]
        public void RecoversAFileWithReportsAndHashes()
        {
            string folder;
            NewSource(out folder);
            // Source and result paths with an ampersand, which the XML report must escape.
            Directory.Move(Path.Combine(folder, "in"), Path.Combine(folder, "R&D"));
            string source = Win(Path.Combine(folder, "R&D", "standin-mail.edb"));
            string output;
            int code = Start("\"" + source + "\" \"" + Win(folder) + "\\R&D\\out\\\" /report=plain,xml /hash=md5,crc32", out output);

            Assert.Equal(0, code);
            string result = Path.Combine(folder, "R&D", "out", "Recovered standin-mail.edb");
            Assert.Equal(7, Directory.GetFiles(result, "*.eml", SearchOption.AllDirectories).Length);
            Assert.Equal("Invoice 1042: 300 EUR",
                File.ReadAllText(Path.Combine(result, "Alice Smith", "Inbox", "0003_Invoice 1042.attachments", "invoice-1042.txt")));
            string report = File.ReadAllText(Path.Combine(result, "standin-mail.edb_report.txt"));
            Assert.Contains("\"standin-mail.edb\" MD5: " + Md5(Path.Combine(folder, "R&D", "standin-mail.edb")), report);
            Assert.Contains("CRC32:", report);
            var xml = System.Xml.Linq.XDocument.Load(Path.Combine(result, "standin-mail.edb_report.xml")).Root;
            Assert.Equal(source, xml.Element("file").Element("source").Value);
            Assert.Equal(Win(result) + "\\", xml.Element("location").Value);
        }

        [Fact]
        public void RecoversAFolderWithSubfoldersIntoOneReport()
        {
            string folder;
            NewSource(out folder);
            Directory.CreateDirectory(Path.Combine(folder, "in", "sub"));
            File.Copy(Path.Combine(Data, "standin-mail.edb"), Path.Combine(folder, "in", "sub", "second.edb"));
            string output;
            int code = Start("\"" + Win(folder) + "\\in\\\" \"" + Win(folder) + "\\out\\\" /s /singlereport /dn=%name%", out output);

            Assert.Equal(0, code);
            Assert.True(Directory.Exists(Path.Combine(folder, "out", "standin-mail")));
            Assert.True(Directory.Exists(Path.Combine(folder, "out", "sub", "second")));
            string single = Directory.GetFiles(Path.Combine(folder, "out"), "recovery-report-*.txt").Single();
            Assert.Contains("Number of successful recovery results: 2", File.ReadAllText(single));
        }

        [Fact]
        public void WrongSourcesAndSwitchesEndInTheErrorCode()
        {
            string folder;
            string source = NewSource(out folder);
            Directory.CreateDirectory(Path.Combine(folder, "empty"));
            string output;

            Assert.Equal(3, Start("\"" + Win(folder) + "\\nope.edb\" \"" + Win(folder) + "\\o1\\\"", out output));
            Assert.Contains("does not exist", output);
            Assert.Equal(3, Start("\"" + Win(folder) + "\\empty\\\" \"" + Win(folder) + "\\o2\\\"", out output));
            Assert.Contains("No files to recover", output);
            Assert.Equal(3, Start("\"" + source + "\" \"" + Win(folder) + "\\o3\\\" /bogus", out output));
            Assert.Contains("unknown parameter \"/bogus\"", output);
            Assert.False(Directory.Exists(Path.Combine(folder, "o3")));
        }

        [Fact]
        public void ExchangeTasksListExportAndExtract()
        {
            string folder;
            string source = NewSource(out folder);
            string output;

            Assert.Equal(0, Start("\"" + source + "\" /auto lh /items={1}", out output));
            Assert.Contains("\tAlice Smith\t", output);
            Assert.Contains("\tBob Jones\t", output);

            Assert.Equal(0, Start("\"" + source + "\" /auto ea /items={6-1-0-0-1:3-1-0-3} /outdir=\"" + Win(folder) + "\\att\\\"", out output));
            Assert.Equal("Invoice 1042: 300 EUR", File.ReadAllText(Path.Combine(folder, "att", "invoice-1042.txt")));

            Assert.Equal(0, Start("\"" + source + "\" /auto s /query={has_words=invoice}", out output));
            Assert.Contains("6-1-0-0-1:3-1-0-3\tInvoice 1042", output);
            Assert.DoesNotContain("Budget", output);
        }
    }
}
