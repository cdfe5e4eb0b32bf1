using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NekoDup.Tests
{
    public class FinderTests
    {
        [Fact]
        public void FindGroupsSameContentOnce()
        {
            var root = Path.Combine(Path.GetTempPath(), "finder-" + Guid.NewGuid().ToString("N"));
            Action<string, byte[]> put = (rel, data) =>
            {
                var p = Path.Combine(root, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, data);
            };
            var big = new byte[70000]; new Random(1).NextBytes(big);
            var big2 = (byte[])big.Clone(); big2[69999] ^= 1;   // differs only after the first 64 KB
            byte[] p2000 = Enumerable.Repeat((byte)'p', 2000).ToArray(), q3000 = Enumerable.Repeat((byte)'q', 3000).ToArray();
            put("big1.bin", big); put("big2.bin", big2); put("big3.bin", big);
            put("c.txt", p2000); put(Path.Combine("sub", "a.txt"), p2000); put(Path.Combine("sub", "b.txt"), p2000);
            put("d.txt", q3000); put("e.txt", q3000);
            put(Path.Combine(".git", "p.txt"), p2000); put(Path.Combine("node_modules", "q.txt"), q3000);
            put("small1", new byte[] { 1, 2, 3 }); put("small2", new byte[] { 1, 2, 3 });
            put("empty1", new byte[0]); put("empty2", new byte[0]);
            try
            {
                // sub is reached from both roots, but each of its files counts once.
                var r = Finder.Find(new[] { root, Path.Combine(root, "sub") }, 1024, CancellationToken.None, t => { });
                Assert.Equal(new[] { "big1.bin big3.bin", "a.txt b.txt c.txt", "d.txt e.txt" },
                    r.Select(g => string.Join(" ", g.Select(f => Path.GetFileName(f.Path)).OrderBy(n => n))));
                // Without a minimum the small pair joins, but empty files still never match.
                r = Finder.Find(new[] { root }, 0, CancellationToken.None, t => { });
                Assert.Equal("small1 small2", string.Join(" ", r.Last().Select(f => Path.GetFileName(f.Path)).OrderBy(n => n)));
                Assert.Equal(4, r.Count);
                // The progress message after the 50th first-64-KB hash cancels the search, so none of these
                // files is read whole, and none is reported.
                for (int i = 0; i < 50; i++) { var b = new byte[65537]; b[65536] = (byte)i; put(Path.Combine("late", i + ".bin"), b); }
                var cts = new CancellationTokenSource();
                Assert.Empty(Finder.Find(new[] { Path.Combine(root, "late") }, 0, cts.Token, t => cts.Cancel()));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
