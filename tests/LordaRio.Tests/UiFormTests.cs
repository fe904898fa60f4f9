using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LordaRio.UI.UserForms;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>Rules of the disk file search (File > Search for database files).</summary>
    public class UiFormTests
    {
        [Fact]
        public void FileSearchWalksSubfoldersAndKeepsOnlyFilesOfTheCheckedTypes()
        {
            var filters = FilterDescription.CreateFromString("All types||Exchange databases|*.edb|Outlook files|*.pst;*.os?");
            Assert.Equal(3, filters.Count);
            Assert.True(filters[0].IsEmpty);
            Assert.Equal("Outlook files (*.pst;*.os?)", filters[2].DisplayText);
            Assert.True(filters[2].IsMatch(@"C:\mail\Archive.OST"));
            Assert.False(filters[2].IsMatch("archive.ost.bak"));

            var root = Path.Combine(Path.GetTempPath(), "uiforms-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "a", "b"));
                File.WriteAllText(Path.Combine(root, "a", "Priv1.EDB"), "x");
                File.WriteAllText(Path.Combine(root, "a", "b", "mail.pst"), "xy");
                File.WriteAllText(Path.Combine(root, "a", "b", "mail.ost"), "xyz");
                File.WriteAllText(Path.Combine(root, "notes.txt"), "n");

                var searcher = new FileSearcher();
                var done = new ManualResetEvent(false);
                var progress = new List<int>();
                searcher.ProgressChanged += v => progress.Add(v);
                searcher.SearchCompleted += (s, e) => done.Set();

                // Only the checked types are searched; the empty "all types" entry finds nothing.
                searcher.StartSearch(new List<DriveInfo>(), new List<string>(), new List<string> { root },
                    new List<FilterDescription> { filters[0], filters[1], filters[2] });
                Assert.True(done.WaitOne(10000));
                var found = searcher.FoundItems.Select(i => i.FullPath.Substring(root.Length + 1).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal);
                Assert.Equal(new[] { "a/Priv1.EDB", "a/b/mail.ost", "a/b/mail.pst" }, found);
                Assert.All(searcher.FoundItems, i => Assert.Equal(FileSearcher.FoundItemType.Folder, i.Type));
                Assert.Equal(1, progress.Last());

                while (searcher.IsSearching)
                {
                    Thread.Sleep(10);
                }
                done.Reset();
                searcher.StartSearch(new List<DriveInfo>(), new List<string>(), new List<string> { root },
                    new List<FilterDescription> { filters[0] });
                Assert.True(done.WaitOne(10000));
                Assert.Empty(searcher.FoundItems);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
