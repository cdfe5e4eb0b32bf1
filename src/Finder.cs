/*
 * Finds groups of files with identical content under the given folders, without changing any file.
 * Collect walks the folder trees into Entry records, and Logic.BySize keeps only sizes shared by
 * two or more files. Find then hashes the first 64 KiB of each of those files and regroups them
 * with Logic.ByHash. Matching groups of files over 64 KiB are hashed again in full and regrouped,
 * so Entry.Hash holds the last hash computed. Progress text goes out through the say callback, and
 * a cancel cuts the work short and returns the groups found so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace NekoDup
{
    /// <summary>
    /// 重複ファイルを探す。まず大きさで寄せて、次に中身のハッシュで比べるよ。
    /// ファイルは消さないよ。
    /// </summary>
    public static class Finder
    {
        /// <summary>フォルダをたどって、ファイルのパス・大きさ・更新日時を集める。</summary>
        public static List<Entry> Collect(IEnumerable<string> roots, CancellationToken ct, Action<string> say)
        {
            var found = new List<Entry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Depth-first walk with an explicit stack instead of recursion; roots that don't exist
            // are dropped before the walk starts.
            var stack = new Stack<string>(roots.Where(Directory.Exists));
            while (stack.Count > 0 && !ct.IsCancellationRequested)
            {
                var dir = stack.Pop();
                // A skipped folder is never enumerated, so its whole subtree is left out too.
                if (Logic.SkipDir(dir)) continue;
                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                    {
                        var si = new DirectoryInfo(sub);
                        // Folders marked System or ReparsePoint are not descended into, so
                        // junctions and links can't lead the walk elsewhere or around in a loop.
                        if ((si.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                            stack.Push(sub);
                    }
                    foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
                    {
                        if ((f.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
                            continue;
                        // Full paths are compared ignoring case.
                        if (!seen.Add(f.FullName)) continue;   // 同じパスは一度だけ
                        found.Add(new Entry { Path = f.FullName, Size = f.Length, Modified = f.LastWriteTime });
                    }
                }
                catch { /* 入ってない、消されたり、誰かが使ってるとのは飛ばすよ */ }
                // This check runs once per folder, so the message appears only when the running
                // total lands exactly on a multiple of 500, including 0 after empty folders.
                if (found.Count % 500 == 0) say("ファイルを数えています… " + found.Count + " 個");
            }
            return found;
        }

        /// <summary>
        /// 中身の SHA-1 ハッシュ。先頭から limit バイトまで読む。
        /// </summary>
        private static string Hash(string path, long limit)
        {
            // Throws on files that can't be opened or read; the callers catch that and store an
            // empty Hash.
            using (var sha = SHA1.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
            {
                var buf = new byte[64 * 1024];
                long left = limit;
                int n;
                // Each read asks for at most the buffer size or the bytes still allowed, so the
                // int cast stays in range; a limit of long.MaxValue reads to the end of the file.
                while (left > 0 && (n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    left -= n;
                }
                // The empty final block closes the hash; the result is 40 uppercase hex digits
                // with the dashes removed.
                sha.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }

        /// <summary>重複の組を探す。大きさで寄せてから、ハッシュで比べる。</summary>
        public static List<List<Entry>> Find(IEnumerable<string> roots, long minSize,
            CancellationToken ct, Action<string> say)
        {
            var files = Collect(roots, ct, say);
            var bySize = Logic.BySize(files, minSize);
            int done = 0, total = bySize.Sum(g => g.Count);
            var result = new List<List<Entry>>();
            foreach (var group in bySize)
            {
                if (ct.IsCancellationRequested) break;
                // 最初は先頭だけで比べるよ
                foreach (var f in group)
                {
                    // A failed read leaves an empty Hash, which Logic.ByHash leaves out.
                    try { f.Hash = Hash(f.Path, 64 * 1024); }
                    catch { f.Hash = ""; }
                    done++;
                    // done counts only this first pass, up to total, the number of files in all
                    // size groups.
                    if (done % 50 == 0) say("中身を比べています… " + done + " / " + total);
                }
                // For files of 64 KiB or less, the first pass already read the whole file, so
                // these groups are final. Larger files are read again in full and regrouped, which
                // can split a group or drop files whose full read failed.
                foreach (var stage1 in Logic.ByHash(group))
                {
                    // 先頭が同じなら全部読みます
                    if (stage1[0].Size > 64 * 1024)
                        foreach (var f in stage1)
                        {
                            // A file left unread after a cancel gets an empty Hash, so its start
                            // alone never makes it a duplicate.
                            if (ct.IsCancellationRequested) { f.Hash = ""; continue; }
                            try { f.Hash = Hash(f.Path, long.MaxValue); }
                            catch { f.Hash = ""; }
                        }
                    result.AddRange(Logic.ByHash(stage1));
                }
            }
            // 減らせる大きさの大きい順に並べる
            return result.OrderByDescending(g => g[0].Size * (g.Count - 1)).ToList();
        }
    }
}
