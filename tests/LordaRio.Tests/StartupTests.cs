using System;
using System.IO;
using System.Linq;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>
    /// The start: how the command line is split and which switches are taken out before the
    /// console recovery sees the rest, and the licence refusal of a console start without a key.
    /// UGStartup keeps its state in statics, so each test fills other members.
    /// </summary>
    public class StartupTests : IDisposable
    {
        private readonly StartupState _startup = new StartupState();

        public void Dispose() => _startup.Dispose();

        [Fact]
        public void GroupsAreCutOutOfTheCommandLine()
        {
            string[] args = UGStartup.ParseCommandLine(
                "LordaRio.exe /list={a.edb, \"c d\\e.edb\",b\\*.edb} \\out\\ /pre=[run.exe %name% \"x y\"] " +
                "/post=[post.exe %outputpath%] /report={plain,xml} /hash={md5,crc32} /s");

            Assert.Equal(new[] { "/list={", "\\out\\", "/pre", "/post", "/report=plain,xml", "/hash=md5,crc32", "/s" }, args);
            Assert.Equal(new[] { "a.edb", "c d\\e.edb", "b\\*.edb" }, UGStartup.ListParamList);
            Assert.Equal(new[] { "run.exe", "%name%", "x y" }, UGStartup.PreParamList.Single());
            Assert.Equal(new[] { "post.exe", "%outputpath%" }, UGStartup.PostParamList.Single());
            // A braced file list split at its spaces is joined back with them; without a closing
            // brace its tokens are left as they are.
            Assert.Equal(new[] { "/fl={My Files\\a.edb}", "/s" }, UGStartup.ParseCommandLine("/fl={My Files\\a.edb} /s"));
            Assert.Equal(new[] { "/fl={a", "b" }, UGStartup.ParseCommandLine("/fl={a b"));
        }

        [Fact]
        public void GlobalSwitchesAreTakenOutAndTheRestKeepsItsOrder()
        {
            string missing = Path.Combine(TestEnvironment.Home, "no-such-folder");
            string file = Path.Combine(TestEnvironment.Home, "input.edb");
            File.WriteAllText(file, "x");
            string[] args =
            {
                "src.edb", "/initdir=" + missing, "/INITDIR=" + TestEnvironment.Home, "/inputfile=" + file,
                "/inputfile=" + missing, "/awsaccesskey=AK", "/azrblob:blob", "-LiveRoot=/tmp/Live", "-verbose",
                "-sourcestream", "/nc", "out", "/s"
            };

            UGStartup.ProcessCommandLine(ref args);

            // A repeated /initdir is flagged and passed on; a repeated /inputfile is dropped.
            Assert.Equal(new[] { "src.edb", "/INITDIR=" + TestEnvironment.Home, "out", "/s" }, args);
            Assert.True(UGStartup.IsIncorrectParams);
            // The first /initdir names no folder: the documents folder is used instead.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), UGStartup.InitDir);
            Assert.Equal(file, UGStartup.InputFile);
            Assert.Equal("AK", UGStartup.AwsAccessKey);
            Assert.Equal("blob", UGStartup.AzrBlobName);
            Assert.False(UGStartup.UseAzure);
            Assert.Equal(new[] { "liveroot=/tmp/Live", "verbose=" }, UGStartup.InitParams.Select(p => p.Key + "=" + p.Value));
            Assert.True(UGStartup.UseStreamAlways);
            Assert.True(UGStartup.KeepConsoleAfterFinish);
        }

        [Fact]
        public void ConsoleStartWithoutKeyIsRefused()
        {
            string output;
            int code = TestEnvironment.Run("some.file outdir", out output);

            Assert.Equal((int)BinReturnValue.Error, code);
            Assert.Contains("needs a valid license key", output);
            Assert.DoesNotContain("Recovering", output);
        }
    }
}
