/*
 * Holds the record for one found file and the rules applied to groups of them. Entry carries a
 * file's path, size, last write time and content hash. Logic groups entries by size and then by
 * size plus hash, and picks which member of a group to keep under one of four rules. It also
 * decides which folders the walk skips, and formats sizes and counts for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace NekoDup
{
    /// <summary>
    /// Mutable record filled during the folder walk. Hash stays empty until hashed and is set back
    /// to empty when reading fails, which Logic.ByHash treats as not comparable.
    /// </summary>
    public class Entry
    {
        public string Path = "";
        public long Size;
        public DateTime Modified;
        public string Hash = "";
    }

    /// <summary>判断ロジック。</summary>
    public static class Logic
    {
        /// <summary>
        /// Labels for the keep rules; each label's index equals the constant for that rule below.
        /// </summary>
        public static readonly string[] KEEP_NAMES =
        {
            "古い方（元のファイル）を残す",
            "新しい方を残す",
            "場所（パス）が短い方を残す",
            "決めたフォルダの物を残す",
        };
        public const int KEEP_OLD = 0, KEEP_NEW = 1, KEEP_SHORT = 2, KEEP_FOLDER = 3;

        /// <summary>最初はサイズだけで寄せるよ。</summary>
        public static List<List<Entry>> BySize(IEnumerable<Entry> files, long minSize)
        {
            // minSize is raised to at least 1, so empty files never form a group even with minSize
            // 0. A size held by a single file is dropped, since that file can't have a duplicate.
            return files.Where(f => f.Size >= Math.Max(1, minSize))
                        .GroupBy(f => f.Size)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.ToList())
                        .ToList();
        }

        /// <summary>大きさとハッシュが同じもので寄せる。各組はパス順。</summary>
        public static List<List<Entry>> ByHash(IEnumerable<Entry> files)
        {
            // The key joins size and hash, for example "2048:" plus the hex digest. Members are
            // sorted by path ignoring case, which fixes the order that Keep's returned index
            // refers to.
            return files.Where(f => f.Hash != "")
                        .GroupBy(f => f.Size + ":" + f.Hash)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList())
                        .ToList();
        }

        /// <summary>
        /// 残す物の番号を決める。組が空なら -1。
        /// </summary>
        public static int Keep(List<Entry> g, int rule, string folder)
        {
            // Returns an index into g. OrderBy is stable, so a tie on both keys goes to the lowest
            // index.
            if (g.Count == 0) return -1;
            var idx = Enumerable.Range(0, g.Count);
            // With no folder given, rule stays KEEP_FOLDER and falls through to the oldest-first
            // default below, which gives the same result as KEEP_OLD.
            if (rule == KEEP_FOLDER && !string.IsNullOrEmpty(folder))
            {
                // The trailing separator keeps "D:\Photos" from matching "D:\Photos2\x".
                var pref = folder.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                var cand = idx.Where(i => g[i].Path.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                              .ToList();
                if (cand.Count > 0)
                    return cand.OrderBy(i => g[i].Modified).First();  // そのフォルダ群では古い方を
                rule = KEEP_OLD;                                      // 拠点にある物がなければ既定へ
            }
            if (rule == KEEP_NEW)
                return idx.OrderByDescending(i => g[i].Modified)
                          .ThenBy(i => g[i].Path.Length).First();
            if (rule == KEEP_SHORT)
                return idx.OrderBy(i => g[i].Path.Length)
                          .ThenBy(i => g[i].Modified).First();
            // Any rule value not handled above lands here: the oldest file first, and the shorter
            // path on a tie.
            return idx.OrderBy(i => g[i].Modified)
                      .ThenBy(i => g[i].Path.Length).First();
        }

        /// <summary>触らないフォルダ。</summary>
        public static bool SkipDir(string path)
        {
            // Trailing backslashes are trimmed so the last name isn't empty. Only that last folder
            // name is matched, so a folder named node_modules or windows is skipped at any depth.
            var p = (path ?? "").TrimEnd('\\').ToLowerInvariant();
            var name = System.IO.Path.GetFileName(p);
            string[] skip = {"$recycle.bin", "system volume information", "windows",
                "program files", "program files (x86)", "programdata",
                "$windows.~bt", ".git", "node_modules"};
            if (skip.Contains(name)) return true;
            return p.EndsWith("\\appdata\\local\\temp");
        }

        /// <summary>
        /// Uses binary units, and the decimal mark follows the current culture; for example,
        /// 1,572,864 bytes prints as "1.5 MB".
        /// </summary>
        public static string Size(long b)
        {
            if (b >= 1024L * 1024 * 1024) return (b / 1073741824.0).ToString("0.00") + " GB";
            if (b >= 1024L * 1024) return (b / 1048576.0).ToString("0.0") + " MB";
            if (b >= 1024) return (b / 1024.0).ToString("0") + " KB";
            return b + " B";
        }

        public static string Summary(List<List<Entry>> groups)
        {
            // Every member after the first counts as removable, so a group of three 10 MB files
            // adds 20 MB.
            long waste = groups.Sum(g => g.Skip(1).Sum(f => f.Size));
            return groups.Count + " 組・" + groups.Sum(g => g.Count) + " 個（減らせる大きさ "
                + Size(waste) + "）";
        }

        public static string Selected(IEnumerable<Entry> sel)
        {
            var l = sel.ToList();
            return l.Count + " 個・" + Size(l.Sum(f => f.Size));
        }

        /// <summary>
        /// 組の中で一つ以上残るかどうか。
        /// </summary>
        public static bool LeavesOne(int groupCount, int selectedInGroup)
        {
            // True while at least one member stays unselected; for example, 2 selected of 3 gives
            // true and 3 of 3 gives false.
            return selectedInGroup < groupCount;
        }
    }
}
