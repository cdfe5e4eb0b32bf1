/*
 * Checks the pure rules behind the window. These are which copy of a duplicate group Keep picks
 * under each rule and how it breaks ties, and how Size formats byte counts across unit boundaries.
 * They also cover how Summary totals groups, copies and the space freed by dropping all but one
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NekoDup.Tests
{
    public class LogicTests
    {
        /// <summary>
        /// Builds an entry modified on the given January day, 10 bytes long unless a size is given.
        /// </summary>
        static Entry E(string path, int day, long size = 10)
        {
            return new Entry { Path = path, Size = size, Modified = new DateTime(2025, 1, day) };
        }

        [Fact]
        public void KeepRulesBreakTiesAsWritten()
        {
            // Two copies share the oldest date and two the newest; the shorter path wins each tie.
            var g = new List<Entry> { E("/aaaa/x", 1), E("/a/x", 1), E("/bbbbbbbbb/x", 9), E("/bb/x", 9), E("/c/x", 5) };
            // Keep returns an index into the group: 1 is "/a/x" and 3 is "/bb/x".
            Assert.Equal(1, Logic.Keep(g, Logic.KEEP_OLD, ""));
            Assert.Equal(3, Logic.Keep(g, Logic.KEEP_NEW, ""));
            // "/a/x" and "/c/x" are equally short; the older one wins.
            Assert.Equal(1, Logic.Keep(g, Logic.KEEP_SHORT, ""));
            // An empty group gives -1.
            Assert.Equal(-1, Logic.Keep(new List<Entry>(), Logic.KEEP_OLD, ""));
        }

        [Fact]
        public void KeepFolderKeepsOldestCopyUnderChosenFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "keep"), photos = Path.Combine(root, "Photos");
            var g = new List<Entry>
            {
                E(Path.Combine(root, "a", "p.jpg"), 1),
                E(Path.Combine(root, "Photos2", "p.jpg"), 2),
                E(Path.Combine(photos, "new", "p.jpg"), 8),
                E(Path.Combine(photos, "p.jpg"), 4),
            };
            // Of the two copies under Photos, index 3 (day 4) is older than index 2 (day 8), so it
            // is kept. A trailing separator on the folder gives the same answer.
            Assert.Equal(3, Logic.Keep(g, Logic.KEEP_FOLDER, photos));
            Assert.Equal(3, Logic.Keep(g, Logic.KEEP_FOLDER, photos + Path.DirectorySeparatorChar));
            // Photos2 only starts with the chosen name; with no copy under the folder the oldest stays.
            Assert.Equal(0, Logic.Keep(g.GetRange(0, 2), Logic.KEEP_FOLDER, photos));
        }

        [Fact]
        public void SizeSwitchesUnitAtWholeUnits()
        {
            // Below 1024 the count is in whole bytes. KB shows no decimals, MB one and GB two. A
            // value just short of the next unit rounds in the lower unit, as 1048575 / 1024 =
            // 1023.999 shows as 1024 KB.
            Assert.Equal("1023 B", Logic.Size(1023));
            Assert.Equal("1 KB", Logic.Size(1024));
            Assert.Equal("1024 KB", Logic.Size(1048575));
            Assert.Equal("1.0 MB", Logic.Size(1048576));
            Assert.Equal("1024.0 MB", Logic.Size(1073741823));
            Assert.Equal("1.00 GB", Logic.Size(1073741824));
        }

        [Fact]
        public void SummaryCountsAllButOneCopyAsReclaimable()
        {
            const long mb = 1048576;
            var groups = new List<List<Entry>>
            {
                new List<Entry> { E("/a", 1, 10 * mb), E("/b", 1, 10 * mb), E("/c", 1, 10 * mb) },
                new List<Entry> { E("/d", 1, mb), E("/e", 1, mb) },
            };
            // Reclaimable space counts every copy after the first: 2 × 10 MB + 1 × 1 MB = 21 MB,
            // printed with one decimal like Size.
            Assert.Equal("2 組・5 個（減らせる大きさ 21.0 MB）", Logic.Summary(groups));
        }
    }
}
