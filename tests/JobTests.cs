/*
 * Tests the rule checks against daily limits, the matching of a process to a rule, saving days,
 * settings and the log through Store, password hashes, warning stages, and gap and clock-jump
 * detection. They also drive the stop and settings forms through their buttons. Every class
 * derived from UsesStore points Store at one temporary folder per run, so files written by one
 * test are still there for later ones. Form tests find controls by type or caption and click them
 * from code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalleRex.Tests
{
    /// <summary>Points Store at a temporary folder before Store is first used.</summary>
    public abstract class UsesStore
    {
        /// <summary>
        /// Static, so every test in the run writes into the same folder; the fresh GUID keeps
        /// separate runs apart.
        /// </summary>
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "tallerex-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit creates a new instance for each test, so the variable is set again before every
        /// test body touches Store.
        /// </summary>
        protected UsesStore() { Environment.SetEnvironmentVariable("SOLSAVIK_APPLIMIT_DIR", Dir); }

        /// <summary>
        /// Depth-first walk that yields a matching control before its children and recurses into
        /// every child of any type, so controls nested in panels are found too.
        /// </summary>
        internal static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T) yield return (T)k;
                foreach (T t in All<T>(k)) yield return t;
            }
        }

        /// <summary>
        /// Throws if no button has exactly this caption. PerformClick raises Click only when the
        /// button can be selected, which needs it visible and enabled.
        /// </summary>
        internal static void Click(Control f, string text) { All<Button>(f).First(b => b.Text == text).PerformClick(); }
    }

    public class JobTests : UsesStore
    {
        static readonly DateTime Monday = new DateTime(2026, 12, 14, 10, 0, 0);

        [Fact]
        public void DailyLimitIsReachedAndExtensionLiftsIt()
        {
            var r = new Rule { Name = "g", Exes = { "g.exe" }, DailyMin = 60 };
            // One hour used against a 60-minute limit gives Daily. With 15 extra minutes the limit
            // becomes 75 minutes and 900 seconds remain, more than the 300-second warn window, so
            // the result is Ok.
            Assert.Equal(Kind.Daily, r.Check(Monday, 3600, 0, 0, 300).Kind);
            Status st = r.Check(Monday, 3600, 0, 15, 300);
            Assert.Equal(Kind.Ok, st.Kind);
            Assert.Equal(900, st.LeftSec);
        }

        [Fact]
        public void AppIsMatchedByExeOrVersionName()
        {
            var s = new Settings();
            s.Rules.Add(new Rule { Name = "g", Exes = { "game.exe" } });
            string key;
            // A full path with no extension, in upper case, still matches game.exe, and the
            // returned key is the normalised exe name.
            Assert.Same(s.Rules[0], s.RuleFor(@"C:\Games\GAME", "", out key));
            Assert.Equal("game.exe", key);
            // A renamed file is matched through its version name, which then becomes the key.
            Assert.Same(s.Rules[0], s.RuleFor("renamed.exe", "game.exe", out key));
            Assert.Equal("game.exe", key);
            // With no match the result is null, but the key is still filled in.
            Assert.Null(s.RuleFor("other.exe", "", out key));
            Assert.Equal("other.exe", key);
        }

        [Fact]
        public void DayIsSavedAndReadUnderItsFileDate()
        {
            var d = new Day { Date = "2026-12-01" };
            d.Add("a.exe", 30);
            d.AddExtra("g", 15);
            Store.SaveDay(d);
            string path = Path.Combine(Store.Dir, "days", "2026-12-01.txt");
            // The date written inside the file is replaced, so the assertions show that LoadDay
            // takes the date from the file name, not from the contents.
            File.WriteAllText(path, File.ReadAllText(path).Replace("2026-12-01", "1999-01-01"));
            Day back = Store.LoadDay("2026-12-01");
            Assert.Equal("2026-12-01", back.Date);
            Assert.Equal(30, back.Of(new[] { "a.exe" }));
            Assert.Equal(15, back.ExtraOf("g"));
        }

        [Fact]
        public void SettingsRoundTripAndHandEditIsTampered()
        {
            var s = new Settings { WarnMin = 10, GraceSec = 30, Sound = false, PassHash = Pass.Make("neko") };
            s.Rules.Add(Templates.Make("ゲーム"));
            Store.SaveSettings(s);
            Settings back = Store.LoadSettings();
            Assert.False(back.Tampered);
            // Save returns the settings as text, so equal text means every field survived the
            // round trip.
            Assert.Equal(s.Save(), back.Save());
            // The new warn value is inside the allowed range, so Tampered comes from the hand edit
            // itself and not from clamping.
            File.WriteAllText(Store.SettingsPath, File.ReadAllText(Store.SettingsPath).Replace("warn=10", "warn=30"));
            Assert.True(Store.LoadSettings().Tampered);
        }

        [Fact]
        public void PasswordChecks()
        {
            string h = Pass.Make("neko");
            Assert.True(Pass.Check(h, "neko"));
            Assert.False(Pass.Check(h, "inu"));
            Assert.True(Pass.Check("", "anything"));
        }

        [Fact]
        public void EachWarningStageIsGivenOnceWithinTheWarnSetting()
        {
            Func<int, int[]> run = warnSec =>
            {
                var got = new List<int>();
                int prev = -1;
                foreach (int left in new[] { 700, 650, 600, 599, 400, 300, 200, 60, 30, 0 })
                {
                    int c = Watch.Crossed(prev, left, warnSec);
                    if (c != 0) got.Add(c);
                    prev = left;
                }
                return got.ToArray();
            };
            // With a 600-second setting, 600 is reported when the countdown reaches it exactly and
            // not again at 599, and 0 is never reported. With 300, the 600 stage lies outside the
            // setting and is skipped.
            Assert.Equal(new[] { 600, 300, 60 }, run(600));
            Assert.Equal(new[] { 300, 60 }, run(300));
        }

        [Fact]
        public void GapIsReportedAfterAnUncleanStop()
        {
            bool ended;
            Store.Beat(false);
            // The heartbeat carries the current time and records whether the stop was clean.
            DateTime last = Store.LastBeat(out ended);
            Assert.False(ended);
            Assert.InRange((DateTime.Now - last).TotalSeconds, 0, 5);
            // A boot an hour before the last beat means no restart happened in between. A
            // 200-second silence is then reported as a gap ending now, but a 100-second one is
            // not.
            DateTime boot = last.AddHours(-1);
            Assert.Equal(last.AddSeconds(200), Watch.GapEnd(last, boot, last.AddSeconds(200), DateTime.MinValue));
            Assert.Equal(DateTime.MinValue, Watch.GapEnd(last, boot, last.AddSeconds(100), DateTime.MinValue));
            Store.Beat(true);
            Store.LastBeat(out ended);
            Assert.True(ended);
        }

        [Fact]
        public void ClockChangeIsSpotted()
        {
            // A small mismatch between the two values is tolerated, while an hour in either
            // direction counts as a jump.
            Assert.False(Watch.ClockJumped(1, 1.5));
            Assert.True(Watch.ClockJumped(1, 3600));
            Assert.True(Watch.ClockJumped(1, -3600));
        }

        [Fact]
        public void LogLinesAreNewestFirstAndCapped()
        {
            Store.Log("one");
            Store.Log("two");
            Store.Log("three");
            // Only the two newest lines are read, so entries that other tests left in the shared
            // log do not affect the result.
            string[] lines = Store.LogLines(2);
            Assert.Equal(2, lines.Length);
            // EndsWith is used because each log line carries text before the message.
            Assert.EndsWith("three", lines[0]);
            Assert.EndsWith("two", lines[1]);
        }

        [Fact]
        public void StopFormExtendsOnlyWithThePassword()
        {
            var rule = new Rule { Name = "g", Exes = { "g.exe" } };
            var extended = new List<int>();
            var timeUp = new List<Rule>();
            using (var f = new StopForm())
            {
                f.Extend += (r, min) => { Assert.Same(rule, r); extended.Add(min); };
                f.TimeUp += r => timeUp.Add(r);
                f.Open(rule, new Status { Kind = Kind.Daily }, 60, Pass.Make("neko"));
                // Single fails unless the form has exactly one text box, the password field.
                TextBox pass = All<TextBox>(f).Single();
                pass.Text = "inu";
                // A wrong password leaves Extend unraised and shows the mismatch message instead.
                Click(f, "＋15分");
                Assert.Empty(extended);
                Assert.Contains(All<Label>(f), l => l.Text == "パスワードがちがいます");
                pass.Text = "neko";
                Click(f, "＋15分");
                Assert.Equal(new[] { 15 }, extended);
                // The form is reopened before the close button is clicked, and that click raises
                // TimeUp for the rule.
                f.Open(rule, new Status { Kind = Kind.Daily }, 60, Pass.Make("neko"));
                Click(f, "今すぐ閉じる");
                Assert.Equal(new[] { rule }, timeUp);
            }
        }

        [Fact]
        public void SettingsFormSavesATemplateRuleHoursAndPassword()
        {
            Settings saved = null;
            using (var f = new SettingsForm(new Settings(), new Day { Date = Day.Key(DateTime.Now) }))
            {
                f.Saved += s => saved = s;
                // Shown so that the buttons can be selected and PerformClick raises Click.
                f.Show();
                Click(f, "＋ゲーム");
                // name, exes, weekday, weekend, then the password; the boxes inside NumericUpDowns are left out
                TextBox[] boxes = All<TextBox>(f).Where(b => !(b.Parent is UpDownBase)).ToArray();
                // Typed with a full-width wave dash; the saved rule holds the plain hyphen form.
                boxes[2].Text = "16:00〜19:00";
                boxes[4].Text = "neko";
                Click(f, "保存して閉じる");
            }
            // Saved is checked after disposal, so the event must have fired during the save click.
            Assert.NotNull(saved);
            Rule r = saved.Rules.Single();
            Assert.Equal(Templates.Make("ゲーム").Exes, r.Exes);
            // 60 was never typed into the form.
            Assert.Equal(60, r.DailyMin);
            Assert.Equal("16:00-19:00", r.Weekday);
            Assert.True(Pass.Check(saved.PassHash, "neko"));
        }
    }
}
