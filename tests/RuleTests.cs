/*
 * Tests the verdicts of Rule.Check for overnight hours, breaks after continuous use, blocking and
 * pausing, the warn window and separate weekend settings. Also covers Ranges parsing, value
 * clamping in Settings.Load, and Watch.GapEnd after a restart.
 */
using System;
using Xunit;

namespace TalleRex.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Noon on a Monday and on the Saturday two days earlier, so weekday and weekend settings
        /// can be told apart.
        /// </summary>
        static readonly DateTime Monday = new DateTime(2026, 12, 14, 12, 0, 0);
        static readonly DateTime Saturday = new DateTime(2026, 12, 12, 12, 0, 0);

        /// <summary>
        /// Each test builds a fresh rule, so settings changed in one test never reach another.
        /// </summary>
        static Rule R() { return new Rule { Name = "g", Exes = { "g.exe" } }; }

        [Fact]
        public void OvernightHoursStopOutsideUnlessExtended()
        {
            Rule r = R();
            r.Weekday = "22:00-06:00";
            // 22:00-06:00 wraps past midnight, so at 23:00 seven hours remain until 06:00, which
            // is 25200 seconds.
            Status inside = r.Check(Monday.Date.AddHours(23), 0, 0, 0, 300);
            Assert.Equal(Kind.Ok, inside.Kind);
            Assert.Equal(7 * 3600, inside.LeftSec);
            Assert.Equal(Kind.Ok, r.Check(Monday.Date.AddHours(5), 0, 0, 0, 0).Kind);
            // Noon lies outside the range and stops with Hours, while ten extension minutes let it
            // run.
            Assert.Equal(Kind.Hours, r.Check(Monday, 0, 0, 0, 300).Kind);
            Assert.Equal(Kind.Ok, r.Check(Monday, 0, 0, 10, 300).Kind);
        }

        [Fact]
        public void BreakAfterContinuousUse()
        {
            Rule r = R();
            r.BreakAfter = 45;
            // 45 continuous minutes reach the break. At 44 minutes the remaining 60 seconds fall
            // inside the 300-second window, so the result is Warn.
            Assert.Equal(Kind.Rest, r.Check(Monday, 0, 45 * 60, 0, 300).Kind);
            Status st = r.Check(Monday, 0, 44 * 60, 0, 300);
            Assert.Equal(Kind.Warn, st.Kind);
            Assert.Equal(60, st.LeftSec);
        }

        [Fact]
        public void BlockedUnlessExtendedAndPausedWinsOverAll()
        {
            Rule r = R();
            r.Blocked = true;
            Assert.Equal(Kind.Blocked, r.Check(Monday, 0, 0, 0, 300).Kind);
            Status st = r.Check(Monday, 0, 0, 15, 300);
            Assert.Equal(Kind.Ok, st.Kind);
            // An extended blocked rule reports LeftSec as -1.
            Assert.Equal(-1, st.LeftSec);
            // Paused wins even over a 1-minute limit with 9999 seconds used.
            r.Paused = true;
            r.DailyMin = 1;
            Assert.Equal(Kind.Ok, r.Check(Monday, 9999, 0, 0, 300).Kind);
        }

        [Fact]
        public void WarnGivesTheSecondsLeft()
        {
            Rule r = R();
            r.DailyMin = 10;
            // 570 of 600 seconds used leaves 30, and the message shows those 30 seconds as 1
            // minute.
            Status st = r.Check(Monday, 9 * 60 + 30, 0, 0, 300);
            Assert.Equal(Kind.Warn, st.Kind);
            Assert.Equal(30, st.LeftSec);
            Assert.Equal("あと 1 分です", st.Text);
        }

        [Fact]
        public void WeekendHasItsOwnLimitAndHours()
        {
            Rule r = R();
            r.DailyMin = 60;
            r.WeekendMin = 120;
            r.Weekday = "16:00-19:00";
            r.Weekend = "10:00-20:00";
            // Monday noon falls outside 16:00-19:00, and at 17:00 the 90 minutes used exceed the
            // 60-minute weekday limit. On Saturday the 120-minute limit and the 10:00-20:00 hours
            // allow them.
            Assert.Equal(Kind.Hours, r.Check(Monday, 0, 0, 0, 300).Kind);
            Assert.Equal(Kind.Daily, r.Check(Monday.Date.AddHours(17), 90 * 60, 0, 0, 300).Kind);
            Assert.Equal(Kind.Ok, r.Check(Saturday, 90 * 60, 0, 0, 300).Kind);
        }

        [Fact]
        public void RangesParseFullWidthSeparatorsAndDropBadParts()
        {
            // A full-width colon, wave dashes and an ideographic comma are accepted. Junk text,
            // 25:00, an empty range and a three-part range are dropped, and ToString joins the
            // rest with a comma and a space.
            Ranges r = Ranges.Parse("16：00〜19:00、bad, 20:00～21:30, 25:00-26:00, 10:00-10:00, 8:00-9:00-10:00");
            Assert.Equal("16:00-19:00, 20:00-21:30", r.ToString());
            Ranges night = Ranges.Parse("22:00-06:00");
            // LeftMin counts the minutes to the end of the range that holds the given minute of
            // the day: 420 from 23:00, 60 from 05:00, and 0 at noon, which is outside it.
            Assert.Equal(420, night.LeftMin(23 * 60));
            Assert.Equal(60, night.LeftMin(5 * 60));
            Assert.Equal(0, night.LeftMin(12 * 60));
        }

        [Fact]
        public void SettingsLoadClampsAndDropsRulesWithoutExes()
        {
            // warn is clamped into 0..30 and grace into 10..300. A rule with an empty exe field is
            // dropped, and exe names are lowercased.
            Settings s = Settings.Load("warn=99\ngrace=1\nrule=none||60|-1|||0|10|0|0\nrule=ok|A.EXE|60|-1|||0|10|0|0\n");
            Assert.Equal(30, s.WarnMin);
            Assert.Equal(10, s.GraceSec);
            Rule r = Assert.Single(s.Rules);
            Assert.Equal("ok", r.Name);
            Assert.Equal(new[] { "a.exe" }, r.Exes);
            s = Settings.Load("warn=-3\ngrace=900\n");
            Assert.Equal(0, s.WarnMin);
            Assert.Equal(300, s.GraceSec);
        }

        [Fact]
        public void GapAfterARestartEndsAtTheLoggedShutdown()
        {
            var last = new DateTime(2026, 12, 14, 10, 0, 0);
            DateTime boot = last.AddHours(2), now = boot.AddMinutes(1);
            // After a restart, the gap ends at the logged shutdown an hour on. A shutdown only 60
            // seconds after the last beat, or no logged shutdown, gives no gap.
            Assert.Equal(last.AddHours(1), Watch.GapEnd(last, boot, now, last.AddHours(1)));
            Assert.Equal(DateTime.MinValue, Watch.GapEnd(last, boot, now, last.AddSeconds(60)));
            Assert.Equal(DateTime.MinValue, Watch.GapEnd(last, boot, now, DateTime.MinValue));
        }
    }
}
