/*
 * Runs as a tray-only program. The constructor loads the settings and today's usage, builds the
 * tray menu, wires the stop window's events, looks for an interrupted earlier run and starts a
 * one-second timer. Each tick charges the elapsed seconds to the rule that matches the foreground
 * process and updates per-rule continuous-use and break counters. When a rule's status says stop,
 * the first hit opens the stop window with a grace period and later hits close the rule's
 * processes at once. Per-rule state lives in dictionaries keyed by rule name, and the day record
 * is saved every sixty ticks and swapped when the date key changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows.Forms;

namespace TalleRex
{
    // =====================================================================
    //  App — 顔（タスクトレイのメニュー・バルーン）と中身（Tick）をつなぐ
    //  始まり。
    // =====================================================================
    internal class App : ApplicationContext
    {
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// WinForms timer, so OnTick runs on the UI thread together with the menu, the stop window
        /// and the settings window, and the shared dictionaries need no locking.
        /// </summary>
        private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Only one stop window exists; while it is visible no other rule can open it, so rules
        /// that reach their limit at the same moment are handled one after another.
        /// </summary>
        private readonly StopForm stop = new StopForm();
        /// <summary>
        /// Disabled item whose text is rebuilt by RefreshMenu each time the menu opens, one line
        /// per rule with its remaining time.
        /// </summary>
        private readonly ToolStripMenuItem header = new ToolStripMenuItem { Enabled = false };
        private Settings s;
        private Day day;
        /// <summary>
        /// Own process id, left out of counting and never matched by Running, so the timer cannot
        /// close itself.
        /// </summary>
        private readonly int self = Process.GetCurrentProcess().Id;
        private readonly bool demo;

        /// <summary>
        /// Tick counter that drives the 60-tick save and the 5-tick process scan.
        /// </summary>
        private int ticks;
        private int lastTick = Environment.TickCount;
        /// <summary>
        /// Wall-clock time at the previous tick, compared with the TickCount difference to notice a
        /// changed PC clock.
        /// </summary>
        private DateTime lastWall = DateTime.Now;
        private readonly Dictionary<string, double> cont = new Dictionary<string, double>();     // 続けて使った秒数
        private readonly Dictionary<string, double> idleFor = new Dictionary<string, double>();  // 休んだ秒数（連続計測の休けいの判定用）
        /// <summary>
        /// Remaining seconds seen at the previous warning check; a missing entry makes Warn pass -1
        /// as the previous value.
        /// </summary>
        private readonly Dictionary<string, int> prevLeft = new Dictionary<string, int>();
        /// <summary>
        /// Holds keys of the form date|rule|kind; a present key means the grace stop window was
        /// already shown for that reason today, so the next stop goes straight to Relaunched.
        /// </summary>
        private readonly HashSet<string> graceGiven = new HashSet<string>();
        /// <summary>
        /// Time of the last relaunch message per rule, used to limit the log line and balloon to
        /// one per minute.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastRelaunch = new Dictionary<string, DateTime>();
        /// <summary>
        /// Deadline set 8 seconds ahead by CloseApps, longer than its 5-second kill delay; until
        /// then OnTick skips the rule so it does not start another close.
        /// </summary>
        private readonly Dictionary<string, DateTime> closing = new Dictionary<string, DateTime>(); // 閉じているさいちゅうは数えない
        /// <summary>
        /// The single settings window; OpenSettings brings it to the front instead of opening a
        /// second one.
        /// </summary>
        private SettingsForm form;

        public App(bool demo)
        {
            this.demo = demo;
            // Read before anything is saved, so it reflects whether a settings file existed at
            // start; it decides the welcome balloon and opening settings without a password.
            bool first = !Store.HasSettings;
            s = Store.LoadSettings();
            day = Store.LoadDay(Day.Key(DateTime.Now));

            // Falls back to the stock application icon when the exe's icon cannot be extracted.
            try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { tray.Icon = SystemIcons.Application; }
            tray.Text = "ネコアプリタイマー";
            tray.Visible = true;

            var menu = new ContextMenuStrip();
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("決まり・使った時間…", null, delegate(object o, EventArgs e) { OpenSettings(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("♥ ミケ工房を応援する（ページを開く）", null, delegate(object o, EventArgs e)
            {
                try { Process.Start("https://maker.example/tools/app-limit/#support"); }
                catch (Exception) { }
            });
            menu.Items.Add("終了…", null, delegate(object o, EventArgs e) { Quit(); });
            // Rebuilds the header right before the menu shows, so the times are current without
            // refreshing every tick.
            menu.Opening += delegate(object o, System.ComponentModel.CancelEventArgs e) { RefreshMenu(menu); };
            tray.ContextMenuStrip = menu;
            tray.MouseClick += delegate(object o, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) { OpenSettings(); }
            };

            stop.Extend += OnExtend;
            // When the grace countdown ends, the rule's processes are closed and logged; demo mode
            // shows the window but closes nothing.
            stop.TimeUp += delegate(Rule r)
            {
                if (!demo) { CloseApps(r, true); }
            };

            tick.Tick += delegate(object o, EventArgs e) { OnTick(); };
            // The tampering flag is only logged; the loaded settings are still used.
            if (s.Tampered) { Store.Log("設定ファイルが、このアプリ以外で書きかえられていました"); }
            // Must run before Beat(false), which overwrites the previous run's heartbeat that
            // CheckGap reads.
            CheckGap();
            Store.Beat(false);
            tick.Start();

            if (first)
            {
                tray.ShowBalloonTip(8000, "ネコアプリタイマーが動きはじめました",
                    "まず、見張るアプリと時間を決めてください。右下のネコからいつでも開けます。", ToolTipIcon.Info);
                OpenSettings(true);
            }
            if (demo)
            {
                OpenSettings(true);
                // Demo shows the stop window for the first rule with a Daily status and a
                // 600-second grace.
                if (s.Rules.Count > 0) { stop.Open(s.Rules[0], new Status { Kind = Kind.Daily }, 600, s.PassHash); }
            }
            Win.Trim(); // 処理に移る前に一度戻す
        }

        // ---------- 記録がとぎれたとき ----------
        // 前回きれいに終わっていないのに PC がついていたなら、その時間を日記に残す。
        private void CheckGap()
        {
            // A heartbeat ending in end means the last run left through Quit, and MinValue means
            // there is no heartbeat, so in both cases nothing is logged.
            bool ended;
            DateTime last = Store.LastBeat(out ended);
            if (ended || last == DateTime.MinValue) { return; }
            // Boot and now are fixed here on the UI thread, so the background thread works from
            // the startup moment.
            DateTime boot = Win.Boot();
            DateTime now = DateTime.Now;
            // The event log is read on a background thread so startup and the first ticks are not
            // held up.
            new Thread(delegate()
            {
                DateTime sleep = DateTime.MinValue;
                // Only when the PC booted after the last heartbeat is the log searched; the newest
                // matching event older than boot becomes the sleep time passed to GapEnd.
                if (boot > last)
                {
                    try
                    {
                        var q = new System.Diagnostics.Eventing.Reader.EventLogQuery("System", System.Diagnostics.Eventing.Reader.PathType.LogName,
                            "*[System[(EventID=6006 or EventID=6008 or EventID=1074)]]") { ReverseDirection = true };
                        using (var r = new System.Diagnostics.Eventing.Reader.EventLogReader(q))
                        {
                            System.Diagnostics.Eventing.Reader.EventRecord ev;
                            while ((ev = r.ReadEvent()) != null)
                            {
                                using (ev)
                                {
                                    // ReverseDirection yields the newest events first, so the
                                    // first record before boot is the latest one ahead of this
                                    // boot.
                                    if (ev.TimeCreated != null && ev.TimeCreated.Value < boot)
                                    {
                                        sleep = ev.TimeCreated.Value;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { } // ログが読めない環境でも、起動は止めない
                }
                // Watch.GapEnd returns MinValue when there is nothing to report, and no log line
                // is written then.
                DateTime end = Watch.GapEnd(last, boot, now, sleep);
                if (end != DateTime.MinValue) { Store.Log("見張りが止められていました（" + last.ToString("M/d HH:mm") + "〜" + end.ToString("M/d HH:mm") + "、PCはついていました）"); }
            }) { IsBackground = true }.Start();
        }

        // =====================================================================
        //  毎秒。今の 1 秒を手前のアプリの使った時間に数え、決まりを確かめる。
        // =====================================================================
        private void OnTick()
        {
            // The unsigned subtraction stays right across TickCount wraparound, for example
            // lastTick = int.MaxValue - 499 and now = int.MinValue + 500 give 1000 ms, so real is
            // 1.0.
            int now = Environment.TickCount;
            // 経った秒数（TickCount の差。PC の時計を変えても狂わない）
            double real = unchecked((uint)(now - lastTick)) / 1000.0;
            lastTick = now;
            DateTime wall = DateTime.Now;
            // Wall-clock seconds for the same interval, which Watch.ClockJumped compares with the
            // tick-based seconds.
            double sec = (wall - lastWall).TotalSeconds;
            if (Watch.ClockJumped(real, sec))
            {
                Store.Log("PCの時計が変えられました（" + lastWall.ToString("M/d HH:mm") + " → " + wall.ToString("M/d HH:mm") + "）");
            }
            lastWall = wall;
            // Clamped to 0–5 seconds, so a stall or a resume after two hours (real 7200) charges
            // only 5 seconds.
            double dt = Math.Max(0, Math.Min(real, 5));
            // The old day is saved before the new one loads, so the last seconds before midnight
            // stay with the old date; graceGiven is cleared so stops start with a grace window
            // again.
            if (Day.Key(wall) != day.Date)
            {
                Store.SaveDay(day);
                day = Store.LoadDay(Day.Key(wall));
                graceGiven.Clear();
            }

            // 映しているものを控えて、数える
            Rule cur = null;
            int pid = Win.ForegroundPid();
            // Time counts only for another process and only when there was input within 180
            // seconds or the shell reports a full-screen state, so a video keeps counting without
            // input.
            if (pid != 0 && pid != self && (Win.IdleSeconds() < 180 || Win.Fullscreen()))
            {
                string[] id = Win.Info(pid);
                string key;
                cur = s.RuleFor(id[0], id[1], out key);
                // Usage goes under the rule's key when a rule matched, otherwise under the exe
                // name; an empty key records nothing, and dt is rounded, so 1.02 s adds 1 and 0.4
                // s adds 0.
                if (key.Length > 0 && dt > 0) { day.Add(cur != null ? key : id[0], (int)Math.Round(dt)); }
            }

            // 続けて使った時間。手前にないあいだは休けいとして数え、
            // 決めた休けいを過ぎたら 0 に戻す
            foreach (Rule r in s.Rules)
            {
                // The foreground rule grows its continuous time and clears its idle time; every
                // other rule collects idle time, and reaching BreakMin minutes (BreakMin 10 means
                // 600 s) resets its continuous time to 0.
                if (r == cur) { cont[r.Name] = Get(cont, r.Name) + dt; idleFor[r.Name] = 0; }
                else if ((idleFor[r.Name] = Get(idleFor, r.Name) + dt) >= r.BreakMin * 60) { cont[r.Name] = 0; }
            }

            // Once a minute the day is saved, the heartbeat is renewed and memory is trimmed.
            if (++ticks % 60 == 0) { Store.SaveDay(day); Store.Beat(false); Win.Trim(); }
            // Demo mode keeps counting but never warns or closes anything.
            if (demo) { return; }

            // Enumerating every process is costly, so rules that are not in the foreground are
            // checked only every fifth tick.
            bool scan = ticks % 5 == 0;
            foreach (Rule r in s.Rules)
            {
                Status st = Status(r, wall);
                if (r == cur && !st.Stop) { Warn(r, st); }
                if (!st.Stop || stop.Visible) { continue; }
                DateTime until;
                if (closing.TryGetValue(r.Name, out until) && DateTime.Now < until) { continue; }
                // A stopped rule is acted on only when it is in the foreground or, on a scan tick,
                // when a matching process is running in the background.
                if (r != cur && !(scan && IsRunning(r))) { continue; }

                string key = day.Date + "|" + r.Name + "|" + st.Kind;
                // The first hit per date, rule and stop kind gets the grace window; later hits
                // with the same key close at once through Relaunched.
                if (graceGiven.Add(key))
                {
                    stop.Open(r, st, s.GraceSec, s.PassHash);
                    Store.Log(r.Name + "：" + st.Text + "。" + s.GraceSec + "秒後に閉じると知らせました");
                    if (s.Sound) { SystemSounds.Exclamation.Play(); }
                }
                else
                {
                    Relaunched(r, st);
                }
            }
        }

        /// <summary>
        /// Missing keys read as 0, so new rules start with no continuous or idle time.
        /// </summary>
        private static double Get(Dictionary<string, double> d, string k) { double v; return d.TryGetValue(k, out v) ? v : 0; }

        private Status Status(Rule r, DateTime now)
        {
            // Continuous seconds are truncated to int; the extension comes from what OnExtend
            // recorded, and the warning threshold is passed in seconds.
            return r.Check(now, day.Of(r.Exes), (int)Get(cont, r.Name), day.ExtraOf(r.Name), s.WarnMin * 60);
        }

        // ---------- しらせる ----------
        private void Warn(Rule r, Status st)
        {
            int prev;
            if (!prevLeft.TryGetValue(r.Name, out prev)) { prev = -1; }
            // Stored before the WarnMin check, so the previous value stays current while warnings
            // are off.
            prevLeft[r.Name] = st.LeftSec;
            if (s.WarnMin <= 0) { return; }
            // Watch.Crossed returns 0 when no threshold was passed; a return of 300 shows "あと 5
            // 分", and 60 or less picks the save-now message.
            int crossed = Watch.Crossed(prev, st.LeftSec, s.WarnMin * 60);
            if (crossed == 0) { return; }
            tray.ShowBalloonTip(8000, "＝・ω・＝ " + r.Name + " はあと " + (crossed / 60) + " 分",
                crossed <= 60 ? "もうすぐ閉じます。今のうちに保存（セーブ）してね。" : "区切りのいいところで終わる準備をしよう。", ToolTipIcon.Info);
            if (s.Sound) { SystemSounds.Asterisk.Play(); }
        }

        // ---------- 使われたら / のばす ----------
        private void Relaunched(Rule r, Status st)
        {
            // Processes are closed on every call; only the log line and balloon are held to one
            // per minute per rule.
            CloseApps(r, false);
            DateTime last;
            if (lastRelaunch.TryGetValue(r.Name, out last) && (DateTime.Now - last).TotalSeconds < 60) { return; }
            lastRelaunch[r.Name] = DateTime.Now;
            Store.Log(r.Name + "：使えない時間に開こうとしたので閉じました（" + st.Text + "）");
            tray.ShowBalloonTip(5000, "＝・ω・＝ " + r.Name + " は今は使えません", st.Text + "。のばすときは、おうちの人にお願いしてね。", ToolTipIcon.Warning);
        }

        /// <summary>
        /// Only the count matters here, so every matched Process object is disposed at once.
        /// </summary>
        private bool IsRunning(Rule r) { List<Process> ps = Running(r); foreach (Process p in ps) { p.Dispose(); } return ps.Count > 0; }

        /// <summary>
        /// Matches each process with the same RuleFor call used for the foreground app; the
        /// returned Process objects stay open and the caller must dispose them.
        /// </summary>
        private List<Process> Running(Rule r)
        {
            var hit = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                if (p.Id == self || p.Id == 0) { p.Dispose(); continue; }
                // The process name is passed as a fallback for when the image path cannot be read.
                string[] id = Win.Info(p.Id, p.ProcessName);
                string key;
                if (s.RuleFor(id[0], id[1], out key) == r) { hit.Add(p); }
                else { p.Dispose(); }
            }
            return hit;
        }

        private void CloseApps(Rule r, bool log)
        {
            List<Process> ps = Running(r);
            // Set before anything is closed, so the next ticks skip this rule while its windows
            // shut.
            closing[r.Name] = DateTime.Now.AddSeconds(8);
            if (log) { Store.Log(r.Name + "を閉じました（" + Status(r, DateTime.Now).Text + "）"); }
            // A polite close request first; the timer below kills whatever is still running 5
            // seconds later.
            foreach (Process p in ps) { try { p.CloseMainWindow(); } catch (Exception) { } }
            var later = new System.Windows.Forms.Timer { Interval = 5000 };
            later.Tick += delegate(object o, EventArgs e)
            {
                // The timer stops and disposes itself on its first tick, so the kill pass runs
                // once per CloseApps call.
                later.Stop();
                later.Dispose();
                foreach (Process p in ps)
                {
                    try { p.Refresh(); if (!p.HasExited) { p.Kill(); } }
                    catch (Exception) { }
                    // The cached name for this pid is dropped, because Windows may reuse the id
                    // for another program.
                    Win.Forget(p.Id);
                    p.Dispose();
                }
            };
            later.Start();
        }

        private void OnExtend(Rule r, int min)
        {
            // Records the extension, then clears continuous time so the new minutes are not cut
            // short by the continuous-use limit.
            day.AddExtra(r.Name, min);
            cont[r.Name] = 0;
            // Clearing the warning history and this rule's grace keys for today lets warnings and
            // the grace window appear again once the extension runs out.
            prevLeft.Remove(r.Name);
            graceGiven.RemoveWhere(delegate(string x) { return x.StartsWith(day.Date + "|" + r.Name + "|"); });
            // Saved at once so the extension survives a crash before the next 60-tick save.
            Store.SaveDay(day);
            Store.Log(r.Name + "：親が " + min + " 分のばしました");
        }

        // ---------- メニュー ----------
        private void RefreshMenu(ContextMenuStrip m)
        {
            DateTime now = DateTime.Now;
            header.Text = s.Rules.Count == 0 ? "見張るアプリがまだありません"
                : string.Join("\n", s.Rules.Select(delegate(Rule r) { return r.Name + "　" + Left(r, now); }).ToArray());
            // NotifyIcon.Text allows at most 63 characters, so the rules summary is cut to fit.
            tray.Text = Trunc("ネコアプリタイマー\n" + header.Text, 63);
        }

        private string Left(Rule r, DateTime now)
        {
            if (r.Paused) { return "一時止めています"; }
            Status st = Status(r, now);
            if (st.Stop) { return st.Text; }
            // A negative LeftSec means the rule has no limit, so today's usage is shown instead.
            return st.LeftSec >= 0 ? "あと " + Fmt.Dur(st.LeftSec) : "今日 " + Fmt.Dur(day.Of(r.Exes)) + "（上限なし）";
        }

        /// <summary>
        /// Keeps n-1 characters and adds an ellipsis, so a 70-character text with n = 63 becomes
        /// exactly 63.
        /// </summary>
        private static string Trunc(string t, int n) { return t.Length <= n ? t : t.Substring(0, n - 1) + "…"; }

        // ---------- パスワード・開く・終了 ----------
        private bool Ask(string what)
        {
            // An empty hash means no password is set, and every action is allowed.
            if (s.PassHash.Length == 0) { return true; }
            if (PassDialog.Check(s.PassHash, what)) { return true; }
            Store.Log("パスワードがちがいました（" + what + "）");
            return false;
        }

        private void OpenSettings(bool skipAsk = false)
        {
            // An open, visible window is reused, so only one settings window exists at a time.
            if (form != null && !form.IsDisposed && form.Visible) { form.Activate(); return; }
            if (!skipAsk && !Ask("決まりを開く")) { return; }
            Store.SaveDay(day); // 見えている分を、画面にも出す
            form = new SettingsForm(s, day);
            form.Saved += delegate(Settings ns)
            {
                // New settings take effect in memory even when writing the file fails, and the
                // message says they last only until restart.
                s = ns;
                if (!Store.SaveSettings(s))
                {
                    MessageBox.Show("決まりをファイルに保存できませんでした。次に起動したときは、前の決まりに戻ります。", "ネコアプリタイマー");
                }
                // Clearing warning and grace memory makes the new rules start fresh; continuous
                // and idle counters are kept.
                prevLeft.Clear();
                graceGiven.Clear();
            };
            form.FormClosed += delegate(object o, FormClosedEventArgs e) { Win.Trim(); };
            form.Show();
            form.Activate();
        }

        private void Quit()
        {
            if (!Ask("終了")) { return; }
            // The quit is logged only when a password guards it.
            if (s.PassHash.Length > 0) { Store.Log("親が終了しました"); }
            if (!Store.SaveDay(day))
            {
                MessageBox.Show("今日の使った時間をファイルに保存できませんでした。", "ネコアプリタイマー");
            }
            Store.Beat(true); // きれいに終わる合図。次に立ったとき「とめていた時間」にしない
            tray.Visible = false;
            tick.Stop();
            // Ends Application.Run in Main, which then releases the single-instance mutex.
            ExitThread();
        }

        [STAThread]
        static void Main(string[] args)
        {
            bool fresh;
            // A named mutex keeps one copy per session; fresh is false when another instance
            // already owns it, and the using block holds it for the whole Run.
            using (var one = new Mutex(true, "TalleRex.SingleInstance", out fresh))
            {
                if (!fresh)
                {
                    MessageBox.Show("ネコアプリタイマーはもう動いています。タスクトレイ（右下）のネコを見てください。", "ネコアプリタイマー");
                    return;
                }
                try { Win.SetProcessDPIAware(); } catch (Exception) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Demo mode is on only when the first argument is exactly --demo.
                Application.Run(new App(args.Length > 0 && args[0] == "--demo"));
            }
        }
    }
}
