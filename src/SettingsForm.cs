/*
 * Shows a settings dialog that edits a working copy of the settings and hands that copy out only
 * when the user saves. The rules tab lists rules in a ListView whose rows carry their Rule in Tag.
 * Selecting a row first calls Commit to write the editor controls back into the rule being edited,
 * then ShowRule loads the newly selected one; `editing` is the state the two share. The usage and
 * log tabs are read-only views built once when the form opens. The save button commits the open
 * rule, copies the option controls into the settings, updates the Windows Run entry, raises Saved
 * and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalleRex
{
    /// <summary>決めごと・使った時間・記録。</summary>
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Per-user Run key; SetStartup adds or removes a value named TalleRex under it, and
        /// OptionsPage reads that value.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private readonly Settings s;
        private readonly Day today;
        /// <summary>
        /// The rule whose values the editor panel currently shows, or null when the panel is
        /// disabled; Commit writes only into this rule.
        /// </summary>
        private Rule editing;
        public event Action<Settings> Saved;

        public SettingsForm(Settings src, Day day)
        {
            // The form edits the object that Load returns from src's saved form. Closing without
            // pressing save raises no Saved event.
            s = Settings.Load(src.Save());
            today = day;
            Text = "ネコアプリタイマー";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Ui.F(10, false);
            BackColor = Ui.Bg;
            ClientSize = new Size(640, 600);
            Ui.Cat(this);

            var head = new Label
            {
                Text = "＝・ω・＝  ネコアプリタイマー",
                Font = Ui.F(12, true),
                BackColor = Ui.Accent,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
            };
            head.SetBounds(0, 0, 640, 40);
            Controls.Add(head);

            var tabs = new TabControl();
            tabs.SetBounds(8, 48, 624, 494);
            // The field initializers below (rules, name, daily and the rest) run before this
            // constructor body, so the pages can lay out those controls here.
            tabs.TabPages.Add(RulesPage());
            tabs.TabPages.Add(UsagePage());
            tabs.TabPages.Add(LogPage());
            tabs.TabPages.Add(OptionsPage());
            Controls.Add(tabs);

            var save = Ui.Btn("保存して閉じる", true);
            save.Font = Ui.F(10.5f, true);
            save.SetBounds(8, 550, 624, 40);
            save.Click += (o, e) =>
            {
                // Commit runs first so the values for the rule still open in the editor are
                // written before Saved hands the settings out.
                Commit();
                s.Startup = startup.Checked;
                s.Sound = sound.Checked;
                s.WarnMin = (int)warn.Value;
                s.GraceSec = (int)grace.Value;
                // A blank box keeps the current PassHash; only typed text replaces it.
                if (pass.Text.Length > 0) s.PassHash = Pass.Make(pass.Text, null);
                SetStartup(s.Startup);
                if (Saved != null) Saved(s);
                Close();
            };
            Controls.Add(save);

            // Selecting the first row raises SelectedIndexChanged, which calls ShowRule. With no
            // rules, ShowRule(null) disables the editor instead.
            if (s.Rules.Count > 0) rules.Items[0].Selected = true;
            else ShowRule(null);
        }

        /// <summary>1行に「決まり名＋アプリ」。一目でわからないといけない。</summary>
        private readonly ListView rules = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            GridLines = true,
        };

        private readonly TextBox name = new TextBox();
        private readonly TextBox exes = new TextBox();
        private readonly NumericUpDown daily = Num(0, 1440);       // 分。0 = 決めない（見守るだけ）
        private readonly NumericUpDown wkend = Num(0, 1440);       // 土日の上限
        private readonly TextBox weekday = new TextBox();          // 使える時間。空 = いつでも
        private readonly TextBox weekend = new TextBox();
        private readonly NumericUpDown brAfter = Num(0, 600);      // 続けたら
        private readonly NumericUpDown brMin = Num(1, 120);        // 休ませる
        private readonly CheckBox blocked = new CheckBox { Text = "いつも使えない" };
        private readonly CheckBox paused = new CheckBox { Text = "この決まりを一時止める" };
        private readonly TextBox pass = new TextBox { UseSystemPasswordChar = true };
        private readonly NumericUpDown warn = Num(0, 30);
        private readonly NumericUpDown grace = Num(10, 300);
        private readonly CheckBox sound = new CheckBox { Text = "知らせるときに音を鳴らす" };
        private readonly CheckBox startup = new CheckBox { Text = "Windowsの起動時にネコアプリタイマーを起動する（おすすめ）" };
        private readonly ComboBox running = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Panel editor = new Panel();

        /// <summary>
        /// NumericUpDown throws when Value is set outside Minimum..Maximum, which is why ShowRule
        /// and OptionsPage clamp some values before assigning them.
        /// </summary>
        private static NumericUpDown Num(int a, int b)
        {
            return new NumericUpDown { Minimum = a, Maximum = b, Width = 66 };
        }

        // 決まり: いま選んでいる決まりの詳しいページ
        private TabPage RulesPage()
        {
            var p = new TabPage("決まり") { BackColor = Ui.Bg };
            rules.SetBounds(8, 8, 600, 150);
            // Each entry is "title|width"; for example, "1日|70" adds a column titled 1日 that is 70
            // pixels wide.
            foreach (var col in new[] { "決まり|110", "アプリ|196", "1日|70", "使える時間|120", "今日|80" })
            {
                var a = col.Split('|');
                rules.Columns.Add(a[0], int.Parse(a[1]));
            }
            rules.SelectedIndexChanged += (o, e) =>
            {
                // Clearing or changing the selection also raises this event with nothing selected,
                // and that case is ignored.
                if (rules.SelectedItems.Count == 0) return;
                Commit();
                ShowRule((Rule)rules.SelectedItems[0].Tag);
            };
            p.Controls.Add(rules);

            int x = 8;
            foreach (string g in Templates.Names.Concat(new[] { "自分で決める" }))
            {
                var b = Ui.Btn("＋" + g, false);
                // Names longer than four characters get a wider button. For example, the last
                // entry, 自分で決める, has six characters and gets 128 pixels. x then moves past each
                // button plus a 6-pixel gap.
                b.SetBounds(x, 164, g.Length > 4 ? 128 : 96, 30);
                x += b.Width + 6;
                string tn = g;
                b.Click += (o, e) =>
                {
                    // When Make returns null, a blank rule with a 60-minute daily limit is added
                    // instead.
                    var r = Templates.Make(tn) ?? new Rule { Name = "新しい決まり", DailyMin = 60 };
                    Add(r);
                };
                p.Controls.Add(b);
            }
            var del = Ui.Btn("消す", false);
            del.SetBounds(528, 164, 80, 30);
            del.Click += (o, e) =>
            {
                if (editing == null) return;
                s.Rules.Remove(editing);
                // Cleared so the Commit fired by the next selection change has no rule to write
                // the editor values into.
                editing = null;
                Fill();
                if (s.Rules.Count > 0) rules.Items[0].Selected = true;
                else ShowRule(null);
            };
            p.Controls.Add(del);

            editor.SetBounds(0, 200, 616, 260);
            p.Controls.Add(editor);
            int y = 6;
            editor.Controls.Add(Ui.Lbl("名前", 8, y)); name.SetBounds(110, y, 200, 28); editor.Controls.Add(name);
            y += 36;
            editor.Controls.Add(Ui.Lbl("アプリ（exe）", 8, y)); exes.SetBounds(110, y, 300, 28); editor.Controls.Add(exes);
            running.SetBounds(418, y, 190, 28);
            // Item 0 is a fixed prompt entry. FillRunning keeps it, and the handler below returns
            // the selection to it after each pick.
            running.Items.Add("＋動いているアプリから");
            running.SelectedIndex = 0;
            editor.Controls.Add(running);
            running.DropDown += (o, e) => FillRunning();
            running.SelectionChangeCommitted += (o, e) =>
            {
                var it = running.SelectedItem as Item;
                // The chosen exe is appended to whatever is already typed, and Distinct after
                // Split drops it if it is already listed.
                if (it != null) exes.Text = string.Join(", ", Split(exes.Text).Concat(new[] { it.Exe }).Distinct());
                running.SelectedIndex = 0;
            };
            new ToolTip().SetToolTip(exes, "カンマで区切って複数書けます（例: minecraft.windows.exe, steam.exe）。名前を変えた exe も見つけます");
            y += 36;
            editor.Controls.Add(Ui.Lbl("1日", 8, y)); daily.Location = new Point(110, y); editor.Controls.Add(daily);
            editor.Controls.Add(Ui.Lbl("分　　土日", 180, y)); wkend.Location = new Point(262, y); editor.Controls.Add(wkend);
            editor.Controls.Add(Ui.Lbl("分（0 = 上限なし／土日は平日と同じ）", 332, y));
            y += 36;
            editor.Controls.Add(Ui.Lbl("使える時間", 8, y)); weekday.SetBounds(110, y, 160, 28); editor.Controls.Add(weekday);
            editor.Controls.Add(Ui.Lbl("土日", 280, y)); weekend.SetBounds(320, y, 160, 28); editor.Controls.Add(weekend);
            editor.Controls.Add(Ui.Lbl("空 = いつでも", 488, y));
            new ToolTip().SetToolTip(weekday, "例: 16:00-19:00　カンマで2つ以上（16:00-18:00, 20:00-21:00）。22:00-02:00 のような夜またぎもできます");
            y += 36;
            editor.Controls.Add(Ui.Lbl("休けい", 8, y)); brAfter.Location = new Point(110, y); editor.Controls.Add(brAfter);
            editor.Controls.Add(Ui.Lbl("分続けたら", 180, y)); brMin.Location = new Point(262, y); editor.Controls.Add(brMin);
            editor.Controls.Add(Ui.Lbl("分休む（0 = 休けいなし）", 332, y));
            y += 40;
            blocked.SetBounds(110, y, 160, 26);
            paused.SetBounds(280, y, 300, 26);
            editor.Controls.AddRange(new Control[] { blocked, paused });
            Fill();
            return p;
        }

        /// <summary>
        /// Rebuilt each time the drop-down opens, so the list reflects the processes running at
        /// that moment.
        /// </summary>
        private void FillRunning()
        {
            while (running.Items.Count > 1) running.Items.RemoveAt(1);
            var seen = new HashSet<string>();
            foreach (var p in Process.GetProcesses().OrderBy(x => x.ProcessName))
            {
                using (p)
                {
                    try
                    {
                        // Only processes with a main window are listed, and this program itself is
                        // skipped. A process whose properties throw when read, such as one that
                        // has just exited, is skipped by the catch below.
                        if (p.MainWindowHandle == IntPtr.Zero || p.Id == Process.GetCurrentProcess().Id) continue;
                        var exe = Rule.Norm(p.ProcessName);
                        // Deduplicates on the name after Rule.Norm, so several processes of the
                        // same program give a single entry.
                        if (!seen.Add(exe)) continue;
                        string title = p.MainWindowTitle;
                        running.Items.Add(new Item
                        {
                            Exe = exe,
                            Label = exe + (title.Length > 0 ? "（" + (title.Length > 24 ? title.Substring(0, 24) + "…" : title) + "）" : ""),
                        });
                    }
                    catch { }
                }
            }
        }

        private static IEnumerable<string> Split(string t)
        {
            // Splits on ASCII comma, Japanese comma, semicolon and space. Pieces that are empty
            // after Rule.Norm are dropped, so doubled separators add nothing.
            return t.Split(new[] { ',', '、', ';', ' ' }).Select(Rule.Norm).Where(x => x.Length > 0);
        }

        /// <summary>いま編集しているのを保存して、テンプレートから新しい決まりを足す。</summary>
        private void Add(Rule r)
        {
            Commit();
            var baseName = r.Name;
            // Appends a number to keep names unique. If "X" is taken the new rule becomes "X2"; if
            // that is also taken, "X3", and so on.
            for (int n = 2; s.Rules.Any(x => x.Name == r.Name); n++) r.Name = baseName + n;
            s.Rules.Add(r);
            // The previous rule was just committed. Clearing `editing` stops the selection change
            // below from writing the editor values into it again.
            editing = null;
            Fill();
            // Fill adds rows in s.Rules order, so the rule just added is the last row.
            rules.Items[rules.Items.Count - 1].Selected = true;
            name.Focus();
        }

        private void Fill()
        {
            rules.Items.Clear();
            var now = DateTime.Now;
            foreach (var r in s.Rules)
            {
                // A limit of 0 or less is shown as "なし". Blocked takes priority over any limit.
                int lim = r.LimitMin(now);
                var it = new ListViewItem(new[]
                {
                    r.Name + (r.Paused ? "（止め中）" : ""),
                    string.Join(", ", r.Exes),
                    r.Blocked ? "使えない" : lim > 0 ? lim + "分" : "なし",
                    r.Weekday.Length > 0 ? r.Weekday : "いつでも",
                    Fmt.Dur(today.Of(r.Exes)),
                });
                // The Tag links the row back to its Rule; the selection handler and Commit both
                // rely on it.
                it.Tag = r;
                rules.Items.Add(it);
            }
        }

        private void ShowRule(Rule r)
        {
            editing = r;
            editor.Enabled = r != null;
            if (r == null)
            {
                // The numeric boxes and check boxes keep their last values, but the editor is
                // disabled.
                name.Text = exes.Text = weekday.Text = weekend.Text = "";
                return;
            }
            name.Text = r.Name;
            exes.Text = string.Join(", ", r.Exes);
            daily.Value = r.DailyMin;
            // A stored WeekendMin of -1 (same as weekdays) shows as 0, because the box cannot go
            // below zero.
            wkend.Value = Math.Max(0, r.WeekendMin);
            weekday.Text = r.Weekday;
            weekend.Text = r.Weekend;
            brAfter.Value = Math.Min(brAfter.Maximum, r.BreakAfter);
            brMin.Value = Math.Max(1, Math.Min(brMin.Maximum, r.BreakMin));
            blocked.Checked = r.Blocked;
            paused.Checked = r.Paused;
        }

        private void Commit()
        {
            var r = editing;
            if (r == null) return;
            // Replaces "|" with a space; a name left empty after trimming becomes "決まり".
            r.Name = name.Text.Trim().Replace("|", " ");
            if (r.Name.Length == 0) r.Name = "決まり";
            var list = Split(exes.Text).Distinct().ToList();
            // If the box yields no exes, the rule keeps its previous list, so a rule is never left
            // with zero exes this way.
            if (list.Count > 0) r.Exes = list;
            r.DailyMin = (int)daily.Value;
            // 0 in the box is stored as -1. The label describes 0 as "same as weekdays".
            r.WeekendMin = wkend.Value > 0 ? (int)wkend.Value : -1;
            // The text is parsed by Ranges and stored in Ranges' own ToString form rather than as
            // it was typed.
            r.Weekday = Ranges.Parse(weekday.Text).ToString();
            r.Weekend = Ranges.Parse(weekend.Text).ToString();
            r.BreakAfter = (int)brAfter.Value;
            r.BreakMin = (int)brMin.Value;
            r.Blocked = blocked.Checked;
            r.Paused = paused.Checked;
            // Only the name and exe columns are refreshed. The other columns, and the paused
            // suffix on the name, change on the next Fill.
            foreach (ListViewItem it in rules.Items)
                if (it.Tag == r)
                {
                    it.SubItems[0].Text = r.Name;
                    it.SubItems[1].Text = string.Join(", ", r.Exes);
                }
        }

        private TabPage UsagePage()
        {
            var p = new TabPage("使った時間") { BackColor = Ui.Bg };
            var list = new ListView { View = View.Details, FullRowSelect = true, GridLines = true };
            list.SetBounds(8, 8, 600, 420);
            // With i from 0 to 6, the days run from six days ago up to today.
            var days = Enumerable.Range(0, 7)
                .Select(i => DateTime.Today.AddDays(i - 6)) // 古い日から右へ。今日が右端
                .ToList();
            // Today's column uses the Day object passed to the form; the other days are loaded
            // through Store.
            var data = days.Select(d => Day.Key(d) == today.Date ? today : Store.LoadDay(Day.Key(d))).ToList();
            list.Columns.Add("アプリ", 150);
            var wd = new[] { "日", "月", "火", "水", "木", "金", "土" };
            foreach (var d in days)
                list.Columns.Add(d.ToString("M/d") + wd[(int)d.DayOfWeek], 58, HorizontalAlignment.Right);
            list.Columns.Add("合計", 70, HorizontalAlignment.Right);

            Func<IEnumerable<string>, string, ListViewItem> row = (ex, label) =>
            {
                var vals = data.Select(d => d.Of(ex)).ToList();
                // Values are seconds. 60 or more shows as whole minutes (150 s shows as 2分), 1–59
                // shows as "1分未満", and 0 is left blank. The total uses Fmt.Dur.
                return new ListViewItem(new[] { label }.Concat(vals.Select(x => x >= 60 ? x / 60 + "分" : x > 0 ? "1分未満" : "")).Concat(new[] { Fmt.Dur(vals.Sum()) }).ToArray());
            };
            foreach (var r in s.Rules)
            {
                var item = row(r.Exes, "★" + r.Name);
                item.Font = Ui.F(10, true);
                list.Items.Add(item);
            }
            var ruled = new HashSet<string>(s.Rules.SelectMany(r => r.Exes));
            // Also lists exes not covered by any rule, summed over the seven days. Only totals of
            // at least 60 seconds are kept, with the 20 largest first.
            foreach (var t in data.SelectMany(d => d.Sec).Where(x => !ruled.Contains(x.Key)).GroupBy(x => x.Key)
                .Select(g => new { Key = g.Key, Sum = g.Sum(x => x.Value) })
                .Where(x => x.Sum >= 60).OrderByDescending(x => x.Sum).Take(20))
                list.Items.Add(row(new[] { t.Key }, t.Key.Replace(".exe", "")));
            p.Controls.Add(list);
            p.Controls.Add(new Label
            {
                Text = "★は決まりのあるアプリ。さわらずに3分たった時間は数えません（全画面の動画・ゲームは数えます）",
                AutoSize = false,
                Location = new Point(8, 432),
                Size = new Size(600, 24),
                ForeColor = Ui.Sub,
                Font = Ui.F(9, false),
            });
            return p;
        }

        private TabPage LogPage()
        {
            var p = new TabPage("記録") { BackColor = Ui.Bg };
            p.Controls.Add(new Label { Text = "閉じた・のばした・見張りが止められていた・時計が変えられた などを残します（新しい順）", Location = new Point(8, 8), Size = new Size(600, 24), ForeColor = Ui.Sub });
            var list = new ListBox { IntegralHeight = false };
            list.SetBounds(8, 36, 600, 420);
            // At most 500 lines are requested from Store.LogLines.
            var lines = Store.LogLines(500);
            if (lines.Length == 0) list.Items.Add("まだ記録はありません");
            else list.Items.AddRange(lines);
            p.Controls.Add(list);
            return p;
        }

        private TabPage OptionsPage()
        {
            var p = new TabPage("設定") { BackColor = Ui.Bg };
            int y = 14;
            // The label and hint depend on whether a password hash already exists.
            p.Controls.Add(Ui.Lbl(s.PassHash.Length > 0 ? "パスワードを変える" : "おうちの人のパスワード", 8, y));
            pass.SetBounds(200, y, 200, 28); p.Controls.Add(pass);
            p.Controls.Add(new Label
            {
                Text = s.PassHash.Length > 0 ? "変えるときだけ入力" : "決めると、のばす・決まりを開く・終了は\nおうちの人だけになります",
                Location = new Point(408, y), Size = new Size(200, 44),
                ForeColor = Ui.Sub, Font = Ui.F(9, false),
            });
            y += 52;
            p.Controls.Add(Ui.Lbl("前もって知らせる", 8, y));
            warn.Location = new Point(200, y); p.Controls.Add(warn);
            p.Controls.Add(Ui.Lbl("分前から（10分前・5分前・1分前に。0 = 知らせない）", 272, y));
            y += 40;
            p.Controls.Add(Ui.Lbl("閉じるまでの猶予", 8, y));
            grace.Location = new Point(200, y); p.Controls.Add(grace);
            p.Controls.Add(Ui.Lbl("秒（その間に保存できます）", 272, y));
            y += 44;
            sound.SetBounds(8, y, 560, 26); p.Controls.Add(sound);
            y += 32;
            startup.SetBounds(8, y, 560, 26); p.Controls.Add(startup);
            y += 44;
            p.Controls.Add(new Label
            {
                Text = "データの場所: " + Store.Dir,
                Location = new Point(8, y), Size = new Size(600, 24),
                ForeColor = Ui.Sub, Font = Ui.F(9, false),
            });

            // The controls are loaded here and read back only by the save handler. Grace is
            // clamped to its range; warn is assigned as stored.
            warn.Value = s.WarnMin;
            grace.Value = Math.Max(grace.Minimum, Math.Min(grace.Maximum, s.GraceSec));
            sound.Checked = s.Sound;
            // 起動時の起動は残っているか見て出す。
            using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                startup.Checked = k == null || k.GetValue("TalleRex") != null || !Store.HasSettings;
            return p;
        }

        private static void SetStartup(bool on)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it does not exist.
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so the Run entry works when the path contains spaces.
                    // When turning startup off, the value is deleted only if present, because
                    // DeleteValue throws on a missing name.
                    if (on) k.SetValue("TalleRex", "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                    else if (k.GetValue("TalleRex") != null) k.DeleteValue("TalleRex");
                }
            }
            catch { }
        }

        /// <summary>
        /// One entry in the running-apps combo box. The box displays ToString, which returns Label,
        /// while Exe is the name appended to the exe list.
        /// </summary>
        private class Item
        {
            public string Exe;
            public string Label;
            public override string ToString() { return Label; }
        }
    }
}
