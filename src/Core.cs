/*
 * Implements per-application time limits: allowed-hours ranges, per-day usage records, password
 * hashes and a signed plain-text settings format. Settings.Load builds Rule objects through
 * Rule.Load. A caller finds the rule for a running exe with RuleFor, sums that rule's seconds from
 * a Day with Of, and passes them with the day's extra minutes to Rule.Check. The returned Status
 * decides whether to warn or stop. Watch adds helpers for staged warnings, unobserved gaps and
 * clock jumps. Ranges works in minutes since midnight; usage and Status work in seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TalleRex
{
    /// <summary>「8:00-12:00, 14:00-17:30」形式の時間帯。日跨ぎ（22:00-06:00）に対応。</summary>
    public class Ranges
    {
        /// <summary>
        /// Each entry is {start, end} in minutes since midnight, 0 to 1440; start greater than end
        /// means the range wraps past midnight, and Parse never stores equal pairs.
        /// </summary>
        public readonly List<int[]> List = new List<int[]>();
        public bool Any { get { return List.Count > 0; } }

        static int Min(string s)
        {
            // Accepts "H" or "H:MM" (full-width colon allowed) and returns -1 on bad input; hour
            // 24 is allowed but the result is capped at 1440, so "8:05" gives 485 and "24:30"
            // gives 1440.
            string[] p = s.Trim().Replace("：", ":").Split(':');
            int h;
            int m = 0;
            if (p.Length < 1 || !int.TryParse(p[0], out h) ||
                (p.Length > 1 && !int.TryParse(p[1], out m)) || h < 0 || h > 24 || m < 0 || m > 59) return -1;
            return Math.Min(1440, h * 60 + m);
        }

        public static Ranges Parse(string text)
        {
            var r = new Ranges();
            // Full-width tildes and the ideographic comma are normalized first; any part that does
            // not split into exactly two times is skipped silently, so "8:00-12:00, x" yields one
            // range.
            foreach (var part in (text ?? "").Replace("～", "-").Replace("〜", "-").Replace("、", ",").Split(','))
            {
                var pp = part.Split('-');
                if (pp.Length != 2) continue;
                int a = Min(pp[0]), b = Min(pp[1]);
                if (a >= 0 && b >= 0 && a != b) r.List.Add(new[] { a, b });
            }
            return r;
        }

        /// <summary>今が時間内か（日跨ぎ対応）</summary>
        public bool Contains(int minute)
        {
            // A normal range is half-open: {1320, 360} contains 1400 and 100 but not 360, while
            // {480, 720} contains 480 but not 720.
            return List.Any(x => x[0] < x[1] ? minute >= x[0] && minute < x[1] : minute >= x[0] || minute < x[1]);
        }

        /// <summary>終了まで何分か（不明なら0）</summary>
        public int LeftMin(int minute)
        {
            int best = 0;
            foreach (var x in List)
                if (x[0] < x[1] ? minute >= x[0] && minute < x[1] : minute >= x[0] || minute < x[1])
                    best = Math.Max(best, (x[1] - minute + 1440) % 1440);
            return best;
        }

        public override string ToString()
        {
            return string.Join(", ", List.Select(x => Hm(x[0]) + "-" + Hm(x[1])));
        }

        /// <summary>
        /// Hm(1440) gives "24:00", so a range capped at midnight prints back as written.
        /// </summary>
        public static string Hm(int m) { return (m / 60).ToString("00") + ":" + (m % 60).ToString("00"); }
    }

    /// <summary>
    /// Ok and Warn let the app keep running; every other kind sets Status.Stop.
    /// </summary>
    public enum Kind { Ok, Warn, Daily, Hours, Rest, Blocked }

    public class Status
    {
        public Kind Kind;
        public int LeftSec; // 残り秒（無制限なら-1）
        public bool Stop { get { return Kind != Kind.Ok && Kind != Kind.Warn; } }
        public string Text
        {
            get
            {
                switch (Kind)
                {
                    case Kind.Daily: return "今日の時間を使い切りました";
                    case Kind.Hours: return "今は使えない時間です";
                    case Kind.Rest: return "休けいの時間です";
                    case Kind.Blocked: return "このアプリは使えません";
                    // Rounds seconds up to whole minutes with a floor of 1, e.g. 61 gives 2 and 0
                    // gives 1.
                    case Kind.Warn: return "あと " + Math.Max(1, (LeftSec + 59) / 60) + " 分です";
                }
                return "";
            }
        }
    }

    /// <summary>時間制限の1ルール（まとめて1つの予算を共有する実行ファイル群）</summary>
    public class Rule
    {
        public string Name = "";
        /// <summary>
        /// Holds names already passed through Norm, because Matches compares normalized names by
        /// exact match.
        /// </summary>
        public List<string> Exes = new List<string>();
        public int DailyMin;
        /// <summary>
        /// DailyMin 0 means no daily limit; Weekend hours text falls back to Weekday when empty,
        /// the same way WeekendMin falls back at -1.
        /// </summary>
        public int WeekendMin = -1; // 土日。-1なら毎日と同じ
        public string Weekday = "";
        public string Weekend = "";
        public int BreakAfter;
        public int BreakMin = 10;
        public bool Blocked;
        public bool Paused;

        public static string Norm(string exe)
        {
            // Strips quotes and the directory, lowercases, and appends ".exe" when missing:
            // "\"C:\\Apps\\Foo.EXE\"" gives "foo.exe", "foo" gives "foo.exe", and empty stays
            // empty.
            string s = (exe ?? "").Trim().Trim('"').ToLowerInvariant();
            int i = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
            if (i >= 0) s = s.Substring(i + 1);
            if (s.Length > 0 && !s.EndsWith(".exe")) s += ".exe";
            return s;
        }

        public bool Matches(string exe)
        {
            string e = Norm(exe);
            return e.Length > 0 && Exes.Contains(e);
        }

        static bool IsWeekend(DateTime d)
        {
            return d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday;
        }

        /// <summary>今日の上限（分。0＝無制限）</summary>
        public int LimitMin(DateTime now)
        {
            return IsWeekend(now) && WeekendMin >= 0 ? WeekendMin : DailyMin;
        }

        public Ranges Hours(DateTime now)
        {
            return Ranges.Parse(IsWeekend(now) && Weekend.Length > 0 ? Weekend : Weekday);
        }

        /// <summary>
        /// Checks run in a fixed order: Paused, Blocked, allowed hours, daily budget, then
        /// continuous-use break. A positive extraMin lifts Blocked and the outside-hours stop, and
        /// it also enlarges the daily budget.
        /// </summary>
        public Status Check(DateTime now, int usedSec, int contSec, int extraMin, int warnSec)
        {
            if (Paused) return new Status { Kind = Kind.Ok };
            if (Blocked && extraMin <= 0) return new Status { Kind = Kind.Blocked };

            int min = now.Hour * 60 + now.Minute;
            int left = int.MaxValue;

            var hours = Hours(now);
            if (hours.Any)
            {
                if (!hours.Contains(min) && extraMin <= 0) return new Status { Kind = Kind.Hours };
                // Seconds until the current range ends: at 11:50:20 inside 8:00-12:00, LeftMin is
                // 10, so left is 600 - 20 = 580.
                if (hours.Contains(min)) left = Math.Min(left, hours.LeftMin(min) * 60 - now.Second);
            }
            int limit = LimitMin(now);
            if (limit > 0)
            {
                // Example: limit 60, extra 15 and 4000 seconds used give 75 * 60 - 4000 = 500
                // seconds left.
                int dailyLeft = (limit + extraMin) * 60 - usedSec;
                if (dailyLeft <= 0) return new Status { Kind = Kind.Daily };
                left = Math.Min(left, dailyLeft);
            }
            if (BreakAfter > 0)
            {
                int rest = BreakAfter * 60 - contSec;
                if (rest <= 0) return new Status { Kind = Kind.Rest };
                left = Math.Min(left, rest);
            }
            // left is the smallest of the active limits; when none is active it stays
            // int.MaxValue, and Ok reports it as -1.
            if (left <= warnSec) return new Status { Kind = Kind.Warn, LeftSec = left };
            return new Status { Kind = Kind.Ok, LeftSec = left == int.MaxValue ? -1 : left };
        }

        public string Save()
        {
            // The ten fields are pipe-separated in the order Load reads them; pipes in the
            // free-text fields become spaces.
            return string.Join("|", new[]
            {
                Name.Replace("|", " "), string.Join(";", Exes), DailyMin.ToString(), WeekendMin.ToString(),
                Weekday.Replace("|", " "), Weekend.Replace("|", " "), BreakAfter.ToString(), BreakMin.ToString(),
                Blocked ? "1" : "0", Paused ? "1" : "0"
            });
        }

        public static Rule Load(string line)
        {
            var p = (line ?? "").Split('|');
            // Nine fields are required and Paused is optional. num clamps to [lo, 1440] and falls
            // back to def when parsing fails, so a bad WeekendMin gives -1 and a BreakMin of 0
            // becomes 1.
            if (p.Length < 9) return null;
            Func<int, int, int, int> num = (i, lo, def) =>
            {
                int n;
                return i < p.Length && int.TryParse(p[i], out n) ? Math.Max(lo, Math.Min(1440, n)) : def;
            };
            var r = new Rule
            {
                Name = p[0],
                Exes = p[1].Split(';').Select(Norm).Where(x => x.Length > 0).Distinct().ToList(),
                DailyMin = num(2, 0, 0),
                WeekendMin = num(3, -1, -1),
                Weekday = p[4],
                Weekend = p[5],
                BreakAfter = num(6, 0, 0),
                BreakMin = num(7, 1, 10),
                Blocked = p[8] == "1",
                Paused = p.Length > 9 && p[9] == "1"
            };
            // A rule whose exe list is empty after normalizing and de-duplicating is discarded.
            return r.Exes.Count <= 0 ? null : r;
        }
    }

    /// <summary>1日ぶんの記録</summary>
    public class Day
    {
        public string Date = "";
        /// <summary>
        /// Keys are normalized exe names, so lookups with Rule.Exes entries line up.
        /// </summary>
        public readonly Dictionary<string, int> Sec = new Dictionary<string, int>(); // exe名→使用秒
        public readonly Dictionary<string, int> Extra = new Dictionary<string, int>(); // ルール名→延長分

        public void Add(string exe, int sec)
        {
            exe = Rule.Norm(exe);
            if (exe.Length == 0 || sec <= 0) return;
            int cur;
            Sec.TryGetValue(exe, out cur);
            // TryGetValue leaves cur at 0 for a new exe, so the first Add simply stores sec.
            Sec[exe] = cur + sec;
        }

        public int Of(IEnumerable<string> exes)
        {
            int t = 0, v;
            foreach (var e in exes) if (Sec.TryGetValue(e, out v)) t += v;
            return t;
        }

        public int Total { get { return Sec.Values.Sum(); } }

        public int ExtraOf(string rule)
        {
            int v;
            return Extra.TryGetValue(rule, out v) ? v : 0;
        }

        public void AddExtra(string rule, int min)
        {
            // Extensions accumulate, negative input counts as 0, and the total is capped at 1440
            // minutes.
            Extra[rule] = Math.Min(1440, ExtraOf(rule) + Math.Max(0, min));
        }

        public string Save()
        {
            // The output is a date line, then "exe=seconds" lines from largest to smallest, then
            // "+rule=minutes" lines for positive extensions, which is the format Load parses.
            var rows = Sec.OrderByDescending(x => x.Value).Select(x => x.Key + "=" + x.Value);
            var ex = Extra.Where(x => x.Value > 0).Select(x => "+" + x.Key.Replace("\n", " ") + "=" + x.Value);
            return Date + "\n" + string.Join("\n", rows.Concat(ex));
        }

        public static Day Load(string text)
        {
            var d = new Day();
            var lines = (text ?? "").Replace("\r", "").Split('\n');
            d.Date = lines[0].Trim();
            foreach (var line in lines.Skip(1))
            {
                // LastIndexOf keeps names that contain '=' intact. eq <= 0 rejects lines with no
                // name, and zero or unparsable values are skipped.
                int eq = line.LastIndexOf('=');
                int sec;
                if (eq <= 0 || !int.TryParse(line.Substring(eq + 1), out sec) || sec <= 0) continue;
                if (line[0] == '+') d.AddExtra(line.Substring(1, eq - 1), sec);
                else d.Add(line.Substring(0, eq), sec);
            }
            return d;
        }

        /// <summary>
        /// Invariant culture keeps the key identical on every locale; it is the form Day.Date is
        /// compared against.
        /// </summary>
        public static string Key(DateTime t) { return t.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>設定。書き換えは署名で検知する</summary>
    public class Settings
    {
        public List<Rule> Rules = new List<Rule>();
        public string PassHash = "";
        public int WarnMin = 5;
        public int GraceSec = 60;
        public bool Startup = true;
        public bool Sound = true;

        /// <summary>
        /// Set only by Load, when the body is non-empty and the stored signature does not match.
        /// </summary>
        public bool Tampered;

        public static string Sign(string body)
        {
            // Hashes a fixed prefix, the machine name and the body, then keeps the first 16 base64
            // characters. A settings file copied to another machine therefore loads as tampered.
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("TalleRex|" + Environment.MachineName + "|" + body))).Substring(0, 16);
        }

        public string Save()
        {
            var b = Body();
            // The signature line goes last. Load rebuilds the body from every other non-empty line
            // in order, and each line ends with "\n" as Body writes it.
            return b + "sig=" + Sign(b) + "\n";
        }

        string Body()
        {
            var sb = new StringBuilder();
            sb.Append("pass=" + PassHash + "\nwarn=" + WarnMin + "\ngrace=" + GraceSec + "\nstartup=" + (Startup ? 1 : 0) + "\nsound=" + (Sound ? 1 : 0) + "\n");
            foreach (var r in Rules) sb.Append("rule=" + r.Save() + "\n");
            return sb.ToString();
        }

        public static Settings Load(string text)
        {
            var s = new Settings();
            string sig = null;
            var body = new StringBuilder();
            foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                if (raw.Length == 0) continue;
                if (raw.StartsWith("sig=")) sig = raw.Substring(4).Trim();
                else
                {
                    // Appended before key parsing, so unknown or malformed lines still count
                    // toward the signature.
                    body.Append(raw + "\n");
                    int eq = raw.IndexOf('=');
                    if (eq < 0) continue;
                    string k = raw.Substring(0, eq).Trim(), v = raw.Substring(eq + 1).Trim();
                    // n stays 0 when parsing fails, so a bad "grace" value clamps up to 10 and a
                    // bad "warn" becomes 0.
                    int n; int.TryParse(v, out n);
                    if (k == "pass") s.PassHash = v;
                    else if (k == "warn") s.WarnMin = Math.Max(0, Math.Min(30, n));
                    else if (k == "grace") s.GraceSec = Math.Max(10, Math.Min(300, n));
                    else if (k == "startup") s.Startup = v == "1";
                    else if (k == "sound") s.Sound = v == "1";
                    else if (k == "rule") { var r = Rule.Load(v); if (r != null) s.Rules.Add(r); }
                }
            }
            // An empty or signature-only file is not flagged and keeps all the defaults.
            s.Tampered = body.Length > 0 && sig != Sign(body.ToString());
            return s;
        }

        public Rule RuleFor(string exe)
        {
            // When an exe appears in several rules, the first rule in list order wins.
            return Rules.FirstOrDefault(r => r.Matches(exe));
        }

        public Rule RuleFor(string exe, string orig, out string key)
        {
            var r = RuleFor(exe);
            key = Rule.Norm(exe);
            // Falls back to orig only when exe matches nothing. key names whichever matched, or
            // the normalized exe when neither did.
            if (r == null && (r = RuleFor(orig)) != null) key = Rule.Norm(orig);
            return r;
        }
    }

    /// <summary>設定画面のパスワード（無指定なら誰でも通る）</summary>
    public static class Pass
    {
        public static string Make(string pw, string salt = null)
        {
            // An empty password yields an empty hash, which Check treats as "no password set".
            if (string.IsNullOrEmpty(pw)) return "";
            // The salt is 12 base64 characters of a new GUID; the stored form is
            // "salt:base64(SHA-256(salt + pw))".
            salt = salt ?? Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 12);
            using (var sha = SHA256.Create())
                return salt + ":" + Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + pw)));
        }

        public static bool Check(string stored, string pw)
        {
            if (string.IsNullOrEmpty(stored)) return true;
            int i = stored.IndexOf(':');
            // Recomputes with the stored salt and compares the whole string; a stored value
            // without ':' never matches.
            return i >= 0 && Make(pw ?? "", stored.Substring(0, i)) == stored;
        }
    }

    public static class Fmt
    {
        public static string Dur(int sec)
        {
            if (sec < 60) return sec + "秒";
            int m = sec / 60, h = m / 60;
            m %= 60;
            // 3725 gives 1時間2分, 3600 gives 1時間 and 125 gives 2分.
            return h > 0 ? h + "時間" + (m > 0 ? m + "分" : "") : m + "分";
        }
    }

    /// <summary>見守りの判定</summary>
    public static class Watch
    {
        /// <summary>
        /// Warning stages in seconds, checked from smallest to largest.
        /// </summary>
        public static readonly int[] Stages = { 60, 300, 600 };

        /// <summary>今回初めて越えた予告段階（1,5,10分で最大1回ずつ。越えなかったら0）</summary>
        public static int Crossed(int prev, int left, int warnSec)
        {
            if (left < 0) return 0;
            foreach (var w in Stages)
                if (w <= Math.Max(60, warnSec) && left <= w && (prev < 0 || prev > w)) return w;
            return 0;
        }

        /// <summary>見ていなかったあいだの終わり時刻。見ていた・落ちていない・まだなら MinValue</summary>
        public static DateTime GapEnd(DateTime lastBeat, DateTime boot, DateTime now, DateTime shutdown)
        {
            // No heartbeat yet, or one not in the past, means there is nothing to report.
            if (lastBeat == DateTime.MinValue || lastBeat >= now) return DateTime.MinValue;
            // Boot earlier than the last beat means the machine stayed up, so a silence over 150
            // seconds ends now.
            if (boot < lastBeat) return (now - lastBeat).TotalSeconds > 150 ? now : DateTime.MinValue;
            // Otherwise a restart happened, and the gap ends at the recorded shutdown only if that
            // shutdown lies after the last beat (by over 150 seconds) and before boot.
            return shutdown > lastBeat && shutdown < boot && (shutdown - lastBeat).TotalSeconds > 150
                ? shutdown : DateTime.MinValue;
        }

        /// <summary>端末の時計を進められていないか</summary>
        public static bool ClockJumped(double real, double wall)
        {
            // True when the two elapsed values differ by more than 120 in either direction.
            return Math.Abs(wall - real) > 120;
        }
    }

    public static class Templates
    {
        public static readonly string[] Names = { "ゲーム", "ブラウザ・動画", "チャット" };

        /// <summary>
        /// Returns a preset for any name in Names and null otherwise; fields not set keep Rule
        /// defaults, so the chat preset has WeekendMin -1 and no break.
        /// </summary>
        public static Rule Make(string name)
        {
            switch (name)
            {
                case "ゲーム":
                    return new Rule
                    {
                        Name = name,
                        Exes = Split("minecraft.windows.exe;minecraftlauncher.exe;robloxplayerbeta.exe;fortniteclient-win64-shipping.exe;steam.exe;epicgameslauncher.exe;valorant-win64-shipping.exe;genshinimpact.exe"),
                        DailyMin = 60, WeekendMin = 120, BreakAfter = 45, BreakMin = 10
                    };
                case "ブラウザ・動画":
                    return new Rule
                    {
                        Name = name,
                        Exes = Split("chrome.exe;msedge.exe;firefox.exe;opera.exe;brave.exe;vlc.exe"),
                        DailyMin = 90, WeekendMin = 150
                    };
                case "チャット":
                    return new Rule { Name = name, Exes = Split("discord.exe;line.exe"), DailyMin = 60 };
            }
            return null;
        }

        static List<string> Split(string s)
        {
            // Unlike Rule.Load, this neither drops empty names nor removes duplicates.
            return s.Split(';').Select(Rule.Norm).ToList();
        }
    }
}
