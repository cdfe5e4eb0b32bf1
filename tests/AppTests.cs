/*
 * Drives the real window and the built program end to end. Command-line modes run as a separate
 * mono process and are judged by their output and exit code. Window tests build a temp folder tree
 * and open App on it under its own message loop. Once a search reports it is done, they check the
 * list, checkboxes, status line and files on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NekoDup.Tests
{
    public class AppTests
    {
        /// <summary>
        /// Builds five files under a fresh temp root, each filled with its path's last character.
        /// The three p.jpg files (3000 'g') match each other and the two q.txt files (2000 't')
        /// match. Modified days 1, 5, 9 and 1, 2 give each group a clear oldest and newest.
        /// </summary>
        static string Tree()
        {
            var root = Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid().ToString("N"));
            foreach (var f in new[] { "old/p.jpg:3000:1", "mid/p.jpg:3000:5", "new/p.jpg:3000:9", "x/q.txt:2000:1", "y/q.txt:2000:2" })
            {
                var part = f.Split(':');
                var p = Path.Combine(root, part[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, new string(part[0][part[0].Length - 1], int.Parse(part[1])));
                File.SetLastWriteTime(p, new DateTime(2025, 1, int.Parse(part[2])));
            }
            return root;
        }

        /// <summary>
        /// Walks the control tree depth first, yielding each child before its own descendants, so
        /// Find also reaches controls nested inside panels.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        static T Find<T>(App f, Func<T, bool> which) where T : Control
        {
            return All(f).OfType<T>().First(which);
        }

        /// <summary>
        /// The status line is taken to be the first label in tree order that is docked to the
        /// bottom.
        /// </summary>
        static Label Status(App f) { return Find<Label>(f, l => l.Dock == DockStyle.Bottom); }

        /// <summary>Opens the window on folder, runs shown on Shown and done when a search ends.</summary>
        static void Run(string folder, Action<App> shown, Action<App> done)
        {
            Exception err = null;
            using (var f = new App(new[] { folder }) { Confirm = false })
            {
                // Exceptions from done are caught because they would otherwise be raised inside
                // the message loop. The window closes either way so Application.Run returns, and
                // the saved error is rethrown only after the temp folder is deleted.
                f.Done = () => { try { done(f); } catch (Exception e) { err = e; } f.Close(); };
                f.Shown += (s, e) => shown(f);
                Application.Run(f);
            }
            Directory.Delete(folder, true);
            if (err != null) throw err;
        }

        static string Mono(string args, out int code)
        {
            var exe = typeof(App).Assembly.Location;
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before WaitForExit so a child that fills the
                // pipe cannot leave both processes waiting on each other.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                code = p.ExitCode;
                return output;
            }
        }

        [Fact]
        public void SelftestPasses()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var output = Mono("--selftest \"" + dir + "\"", out int code);
            Assert.Contains("OK selftest", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void SampleWritesPicture()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var png = Path.Combine(dir, "out.png");
            Mono("--sample \"" + dir + "\" \"" + png + "\"", out int code);
            Assert.Equal(0, code);
            // Only the first four bytes of the PNG signature are compared.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
        }

        [Fact]
        public void WindowKeepsRuleGuardsGroupsAndDeletesChecked()
        {
            var root = Tree();
            Run(root, f => f.Search(), f =>
            {
                var lv = Find<ListView>(f, x => true);
                Func<string, ListViewItem> item = rel => lv.Items.Cast<ListViewItem>().First(x => ((Entry)x.Tag).Path == Path.Combine(root, rel));
                // Switching the rule to keep-newest leaves new/p.jpg (day 9) and y/q.txt (day 2)
                // unchecked and checks every other copy.
                Find<ComboBox>(f, c => c.Items.Contains(Logic.KEEP_NAMES[1])).SelectedIndex = Logic.KEEP_NEW;
                Assert.Equal(new[] { "new/p.jpg", "y/q.txt" }.Select(item), lv.Items.Cast<ListViewItem>().Where(x => !x.Checked));

                // Checking the last unchecked copy of a group is undone at once, and the status
                // line explains why.
                item("y/q.txt").Checked = true;
                Assert.False(item("y/q.txt").Checked);
                Assert.Equal("どの組も、1つは残します（全部は選べません）", Status(f).Text);

                // With old/p.jpg (3000 bytes) and x/q.txt (2000 bytes) still checked, 5000 bytes
                // shows as 5 KB, since 5000 / 1024 = 4.88 rounds to 5.
                item("mid/p.jpg").Checked = false;
                var del = Find<Button>(f, b => b.Text.StartsWith("選んだ"));
                Assert.Equal("選んだ 2 個・5 KB をごみ箱へ", del.Text);
                del.PerformClick();
                Assert.Equal(new[] { "mid/p.jpg", "new/p.jpg", "y/q.txt" },
                    new[] { "old/p.jpg", "mid/p.jpg", "new/p.jpg", "x/q.txt", "y/q.txt" }.Where(p => File.Exists(Path.Combine(root, p))));
                // The q.txt group has one file left, so only the p.jpg pair stays listed.
                Assert.Equal(new[] { "mid/p.jpg", "new/p.jpg" }.Select(item), lv.Items.Cast<ListViewItem>());
                Assert.Single(lv.Groups);
            });
        }

        [Fact]
        public void SearchAsksForFolderWhenListIsEmpty()
        {
            using (var f = new App(new[] { Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) }))
            {
                // The Pictures folder is added when it exists; the list is emptied as － 外す would.
                Find<ListBox>(f, x => true).Items.Clear();
                // With no folders listed, the search stops at the status message instead of
                // scanning.
                f.Search();
                Assert.Equal("フォルダを入れてください", Status(f).Text);
            }
        }

        [Fact]
        public void SecondSearchCancels()
        {
            // Calling Search again while the first search runs cancels it, so the done callback
            // sees the cancelled status.
            Run(Tree(), f => { f.Search(); f.Search(); }, f => Assert.StartsWith("途中でやめました。", Status(f).Text));
        }
    }
}
