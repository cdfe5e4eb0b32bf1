/*
 * Builds a Windows Forms window that scans chosen folders for files with identical content, lists
 * each set as a group, and checks every file except one to keep, so the checked ones can be sent
 * to the recycle bin. Search runs Finder.Find on a background thread and posts progress and
 * results back through BeginInvoke; Fill then turns the groups list into ListView groups, with
 * Logic.Keep choosing the unchecked item. Checkbox events go through Guard and Count unless the
 * filling flag is set, which marks changes made by code rather than by the user. Delete removes
 * the trashed entries from groups and refills the list. Main also has a self-test and sample mode
 * that builds a small folder tree and drives the same window off-screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NekoDup
{
/// <summary>同じ中身のファイルを探し、残す物以外へチェックを付けて、ごみ箱へ移す</summary>
class App : Form
{
    readonly ListBox folders = new ListBox { Height = 64, IntegralHeight = false, HorizontalScrollbar = true };
    readonly ComboBox rule = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    readonly ComboBox minSize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    readonly ListView lv = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, ShowGroups = true, HideSelection = false };
    readonly Label status = new Label { AutoSize = false, Height = 22, ForeColor = Color.DimGray };
    readonly Button go = new Button { Text = "探す", Width = 90, Height = 30 };
    readonly Button del = new Button { Text = "選んだ物をごみ箱へ", AutoSize = true, Height = 30, Enabled = false };

    /// <summary>
    /// The result of the last search, one inner list per set of identical files; Fill reads it and
    /// Delete shrinks it.
    /// </summary>
    List<List<Entry>> groups = new List<List<Entry>>();
    /// <summary>
    /// Non-null only while a search is running, so it doubles as the "busy" flag that makes the
    /// search button cancel instead of start.
    /// </summary>
    System.Threading.CancellationTokenSource cts;
    /// <summary>
    /// The folder chosen for the KEEP_FOLDER rule; it is passed to Logic.Keep on every Fill.
    /// </summary>
    string keepFolder = "";
    /// <summary>
    /// Set while code changes checkboxes, so the ItemChecked handler skips Guard and Count for
    /// those changes.
    /// </summary>
    bool filling;

    /// <summary>
    /// Done is called on the UI thread after each search finishes; Confirm set to false skips the
    /// confirmation box in Delete.
    /// </summary>
    public Action Done; public bool Confirm = true;

    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);

    static void Trim()
    {
        // Collects garbage, then calls SetProcessWorkingSetSize with -1 for both sizes, which asks
        // Windows to trim the process working set; any failure is ignored.
        try { GC.Collect(); GC.WaitForPendingFinalizers(); SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); }
        catch (Exception) { }
    }

    public App(string[] start)
    {
        Define();
        // Start paths that are not existing folders or are duplicates are dropped by AddFolder; if
        // none remain, the user's Pictures folder is used when it exists.
        foreach (var p in start) AddFolder(p);
        if (folders.Items.Count == 0)
        {
            var pic = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (Directory.Exists(pic)) AddFolder(pic);
        }
    }

    void AddFolder(string p)
    { if (Directory.Exists(p) && !folders.Items.Cast<string>().Any(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) folders.Items.Add(p); }

    /// <summary>
    /// Maps the size list index to bytes: 0 gives 1024, 1 gives 102400, 2 gives 1048576, and 3
    /// ("all") gives 1. Math.Max turns an index of -1 (nothing selected) into 0.
    /// </summary>
    long MinBytes() { return new[] { 1024L, 102400L, 1048576L, 1L } [Math.Max(0, minSize.SelectedIndex)]; }

    public void Search()
    {
        // A second press while a search is running only requests cancellation; the worker's own
        // completion callback resets the button.
        if (cts != null) { cts.Cancel(); return; }
        var roots = folders.Items.Cast<string>().ToList();
        if (roots.Count == 0) { status.Text = "フォルダを入れてください"; return; }
        cts = new System.Threading.CancellationTokenSource();
        var ct = cts.Token;
        // The old list is cleared up front so stale results cannot be checked or deleted while the
        // new search runs.
        go.Text = "やめる"; del.Enabled = false; lv.Items.Clear(); lv.Groups.Clear();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var min = MinBytes();
        new System.Threading.Thread(() =>
        {
            List<List<Entry>> r = null;
            // Progress text from Finder is posted to the UI thread, since the label must not be
            // set from this worker thread.
            try { r = Finder.Find(roots, min, ct, t => BeginInvoke(new Action(() => status.Text = t))); }
            catch (Exception ex) { BeginInvoke(new Action(() => status.Text = "できませんでした: " + ex.Message)); }
            // Runs on the UI thread whether the search finished, was cancelled or threw; after an
            // exception r stays null and only the button is reset.
            BeginInvoke(new Action(() =>
            {
                cts = null; go.Text = "探す";
                if (r == null) return;
                groups = r;
                Fill();
                // A cancelled search still shows whatever groups Finder returned, prefixed with
                // the "stopped partway" note.
                status.Text = (ct.IsCancellationRequested ? "途中でやめました。" : "") +
                    (groups.Count == 0 ? "同じファイルは見つかりませんでした" : Logic.Summary(groups)) +
                    $"（{sw.ElapsedMilliseconds / 1000.0:0.0}秒）";
                Count(); Trim();
                if (Done != null) Done();
            }));
        }) { IsBackground = true }.Start();
    }

    void Fill()
    {
        filling = true;
        // BeginUpdate/EndUpdate batch the additions into one redraw, and filling keeps the
        // per-item Checked assignments from running Guard.
        lv.BeginUpdate(); lv.Items.Clear(); lv.Groups.Clear();
        int gi = 0;
        foreach (var g in groups)
        {
            var grp = new ListViewGroup("g" + gi, $"同じ中身 {g.Count} 個・{Logic.Size(g[0].Size)}");
            lv.Groups.Add(grp);
            // Keep is an index into g; that item is left unchecked and drawn green, and every
            // other item starts checked.
            int keep = Logic.Keep(g, rule.SelectedIndex, keepFolder);
            for (int i = 0; i < g.Count; i++)
            {
                var e = g[i];
                var it = new ListViewItem(new[] { Path.GetFileName(e.Path), Path.GetDirectoryName(e.Path), Logic.Size(e.Size), e.Modified.ToString("yyyy/MM/dd HH:mm") }, grp);
                it.Tag = e; it.Checked = (i != keep);
                if (i == keep) it.ForeColor = Color.FromArgb(0, 120, 60);
                lv.Items.Add(it);
            }
            gi++;
            // Only the first 3000 groups are shown, but groups still holds them all, so summaries
            // and Delete's regrouping count the hidden ones too.
            if (gi >= 3000) break;
        }
        // Count runs once here, after filling is cleared, because the suppressed ItemChecked
        // events never called it.
        lv.EndUpdate(); filling = false; Count();
    }

    void Guard(ListViewItem changed)
    {
        // Only a box that has just been checked can break the rule, so unchecking and ungrouped
        // items return at once.
        if (!changed.Checked || changed.Group == null) return;
        var items = changed.Group.Items.Cast<ListViewItem>().ToList();
        int checkedN = items.Count(x => x.Checked);
        if (!Logic.LeavesOne(items.Count, checkedN))
        {
            // filling is raised around the undo so this reversal does not call Guard again through
            // ItemChecked.
            filling = true; changed.Checked = false; filling = false;
            status.Text = "どの組も、1つは残します（全部は選べません）";
        }
    }

    void Count()
    {
        // Tag holds the Entry set in Fill, so the button text reflects exactly the files that
        // would be deleted.
        var picks = lv.CheckedItems.Cast<ListViewItem>().Select(x => (Entry)x.Tag).ToList();
        del.Enabled = picks.Count > 0;
        del.Text = "選んだ " + Logic.Selected(picks) + " をごみ箱へ";
    }

    void Delete()
    {
        var items = lv.CheckedItems.Cast<ListViewItem>().ToList();
        if (items.Count == 0) return;
        // Answering anything but OK cancels the whole delete before any file is touched.
        if (Confirm && MessageBox.Show(this, Logic.Selected(items.Select(x => (Entry)x.Tag)) + " をごみ箱へ移します（ごみ箱から戻せます）", "ネコ重複さがし", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        int ok = 0;
        foreach (var it in items)
        {
            var e = (Entry)it.Tag;
            try
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(e.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                ok++;
                // Only a successfully trashed file is removed from the groups; a file that throws
                // stays listed and is not counted in ok.
                foreach (var g in groups) g.Remove(e);
            }
            catch (Exception) { }
        }
        // A group left with one file has no duplicates any more and is dropped; Fill then
        // reapplies the keep rule and resets every checkbox.
        groups = groups.Where(g => g.Count > 1).ToList();
        Fill();
        status.Text = ok + " 個をごみ箱へ移しました。" + (groups.Count > 0 ? "残り " + Logic.Summary(groups) : "");
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Asks for DPI awareness before any window exists; an exception from the call is ignored.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }
        Application.EnableVisualStyles();
        if (args.Length >= 2 && (args[0] == "--selftest" || args[0] == "--sample"))
        {
            var root = Path.Combine(args[1], "neko-dup-test");
            // Any tree left from an earlier run is removed first so the file counts checked below
            // start from a known state.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(Path.Combine(root, "写真"));
            Directory.CreateDirectory(Path.Combine(root, "写真", "バックアップ"));
            Directory.CreateDirectory(Path.Combine(root, "ダウンロード"));
            var jpg = new byte[300000]; new Random(1).NextBytes(jpg);
            // jpg2 has the same length as jpg and differs only in its last byte, so it must not be
            // grouped with the copies of jpg.
            var jpg2 = (byte[])jpg.Clone(); jpg2[299999] ^= 1;
            File.WriteAllBytes(Path.Combine(root, "写真", "IMG_0001.jpg"), jpg);
            File.WriteAllBytes(Path.Combine(root, "写真", "バックアップ", "IMG_0001.jpg"), jpg);
            File.WriteAllBytes(Path.Combine(root, "ダウンロード", "IMG_0001 (1).jpg"), jpg);
            File.WriteAllBytes(Path.Combine(root, "写真", "IMG_0002.jpg"), jpg2);
            File.WriteAllText(Path.Combine(root, "ダウンロード", "請求書.pdf"), new string('x', 5000));
            File.WriteAllText(Path.Combine(root, "写真", "請求書のコピー.pdf"), new string('x', 5000));
            // Making this copy older is what lets the default "keep oldest" rule pick it in the
            // check further down.
            File.SetLastWriteTime(Path.Combine(root, "写真", "IMG_0001.jpg"), new DateTime(2025, 1, 1));
            var f = new App(new[] { root }); f.Confirm = false;
            f.StartPosition = FormStartPosition.Manual;
            // The window is placed far off-screen and kept out of the taskbar so the test runs
            // without showing it.
            f.Location = new Point(-5000, -5000);
            f.ShowInTaskbar = false;
            f.Done = () =>
            {
                // In sample mode the form is drawn to a bitmap saved at the path in args[2], and
                // the process exits without running the checks.
                if (args[0] == "--sample")
                {
                    Application.DoEvents();
                    var bmp = new Bitmap(f.Width, f.Height);
                    f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                    bmp.Save(args[2]);
                    Environment.Exit(0);
                }

                int ng = 0;
                // Prints OK or NG per check and counts the failures; that count becomes the
                // process exit code.
                Action<bool, string> ck = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };
                ck(f.groups.Count == 2, "同じ中身は2組（最後だけ違う IMG_0002 は別物）: " + f.groups.Count);
                ck(f.groups[0].Count == 3, "大きい組が先・3個");
                // Expected checks: three copies of the picture leave two checked and two copies of
                // the PDF leave one, so 2 + 1 = 3.
                ck(f.lv.CheckedItems.Count == 3, "残す1つ以外にチェック（2＋1）: " + f.lv.CheckedItems.Count);
                var picked = f.lv.Items.Cast<ListViewItem>().Where(x => !x.Checked).Select(x => ((Entry)x.Tag).Path).ToList();
                ck(picked.Any(p => p.EndsWith(Path.Combine("写真", "IMG_0001.jpg"))), "古い方（元の写真）を残す");
                f.Delete();
                ck(File.Exists(Path.Combine(root, "写真", "IMG_0001.jpg")) && !File.Exists(Path.Combine(root, "ダウンロード", "IMG_0001 (1).jpg")) && File.Exists(Path.Combine(root, "写真", "IMG_0002.jpg")),
                   "ごみ箱へ移した・残す物と別物は残っている");

                Trim();
                System.Threading.Thread.Sleep(300);
                // Refresh is needed so WorkingSet64 reflects the trim done just before instead of
                // a cached value.
                var pr = System.Diagnostics.Process.GetCurrentProcess(); pr.Refresh();
                Console.WriteLine("mem_mb=" + (pr.WorkingSet64 / 1048576.0).ToString("0.0"));
                Directory.Delete(root, true);
                Console.WriteLine(ng == 0 ? "OK selftest" : "NG selftest " + ng);
                Environment.Exit(ng);
            };
            // The search is started from Shown so the window handle exists for the worker's
            // BeginInvoke calls.
            f.Shown += (s, e) => f.Search();
            Application.Run(f);
            return 0;
        }
        var app = new App(args);
        // BeginInvoke delays the trim until after the Shown handlers have finished.
        app.Shown += (s, e) => app.BeginInvoke(new Action(Trim));
        Application.Run(app);
        return 0;
    }

    void Define()
    {
        Text = "ネコ重複さがし"; Font = new Font("Yu Gothic UI", 9.5f)
            ; ClientSize = new Size(820, 560); StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        AllowDrop = true; BackColor = Color.White;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 150, ColumnCount = 2,
            Padding = new Padding(10, 8, 10, 0)
        };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        top.Controls.Add(new Label { Text = "探すフォルダ（ここへドラッグでも）", AutoSize = true }, 0, 0);
        folders.Dock = DockStyle.Fill;
        top.Controls.Add(folders, 0, 1);
        var side = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill };
        var add = new Button { Text = "＋ フォルダ", Width = 110 };
        var remove = new Button { Text = "－ 外す", Width = 110 };
        side.Controls.AddRange(new Control[] { add, remove });
        top.Controls.Add(side, 1, 1);
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 36, WrapContents = false };
        top.SetColumnSpan(row, 2);
        top.Controls.Add(row, 0, 2);
        rule.Items.AddRange(Logic.KEEP_NAMES); rule.SelectedIndex = Logic.KEEP_OLD;
        // The order of these labels must match the byte table in MinBytes.
        minSize.Items.AddRange(new object[] { "1KB 以上", "100KB 以上", "1MB 以上", "すべて" }); minSize.SelectedIndex = 0;
        row.Controls.AddRange(new Control[] { go, new Label { Text = "大きさ", AutoSize = true, Margin = new Padding(10, 8, 2, 0) }, minSize, new Label { Text = "残す物", AutoSize = true, Margin = new Padding(10, 8, 2, 0) }, rule, del });
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        lv.Dock = DockStyle.Fill;
        lv.Columns.Add("名前", 230); lv.Columns.Add("場所", 360); lv.Columns.Add("大きさ", 80, HorizontalAlignment.Right); lv.Columns.Add("更新日", 120);
        status.Dock = DockStyle.Bottom; status.Padding = new Padding(10, 3, 0, 0);
        status.Text = "フォルダを入れて「探す」。同じ中身のファイルを見つけ、残す1つ以外にチェックを付けます（チェックした物だけごみ箱へ）";
        Controls.Add(lv); Controls.Add(top); Controls.Add(status);
        add.Click += (s, e) => { using (var d = new FolderBrowserDialog { Description = "探すフォルダ" }) if (d.ShowDialog(this) == DialogResult.OK) AddFolder(d.SelectedPath); };
        remove.Click += (s, e) => { if (folders.SelectedIndex >= 0) folders.Items.RemoveAt(folders.SelectedIndex); };
        DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        // A dropped file adds its parent folder instead of itself.
        DragDrop += (s, e) => { foreach (var p in (string[])e.Data.GetData(DataFormats.FileDrop)) AddFolder(Directory.Exists(p) ? p : Path.GetDirectoryName(p)); };
        go.Click += (s, e) => Search();
        rule.SelectedIndexChanged += (s, e) =>
        {
            // KEEP_FOLDER is the "keep inside a chosen folder" rule; cancelling the folder dialog
            // reverts to KEEP_OLD and returns, since that change raises this handler again and
            // refills the list.
            if (rule.SelectedIndex == Logic.KEEP_FOLDER)
                using (var d = new FolderBrowserDialog { Description = "このフォルダの中の物を残します" })
                    if (d.ShowDialog(this) == DialogResult.OK) keepFolder = d.SelectedPath; else { rule.SelectedIndex = Logic.KEEP_OLD; return; }
            // Refilling reapplies the keep rule to every group, which replaces any checks the user
            // changed by hand.
            Fill();
        };
        // User clicks go through Guard first, so a check that would leave a group empty is undone
        // before the delete button is updated.
        lv.ItemChecked += (s, e) => { if (filling) return; Guard(e.Item); Count(); };
        lv.DoubleClick += (s, e) => { if (lv.SelectedItems.Count == 1) { var en = (Entry)lv.SelectedItems[0].Tag; try { System.Diagnostics.Process.Start(en.Path); } catch (Exception) { } } };
        var m = new ContextMenuStrip();
        m.Items.Add("開く", null, (s, e) => { foreach (ListViewItem it in lv.SelectedItems) try { System.Diagnostics.Process.Start(((Entry)it.Tag).Path); } catch (Exception) { } });
        // The /select switch opens Explorer with the file highlighted; only the first selected row
        // is used.
        m.Items.Add("エクスプローラーで表示", null, (s, e) => { if (lv.SelectedItems.Count > 0) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + ((Entry)lv.SelectedItems[0].Tag).Path + "\""); });
        lv.ContextMenuStrip = m;
        del.Click += (s, e) => Delete();
    }
}
}
