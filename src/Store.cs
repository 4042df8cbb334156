/*
 * Keeps all persisted state as UTF-8 text files in one folder: the settings, one usage file per
 * day under days, an append-only event log and a single heartbeat file. Whole-file writes go
 * through a temporary file that is then moved into place and report success as a bool, while reads
 * return null on any error and the callers turn null into defaults. The heartbeat holds a tick
 * count plus run or end, which lets LastBeat tell whether the previous run left through Quit.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace TalleRex
{
    // =====================================================================
    //  Store — 決まり・記録・鼓動・日記の出し入れの場所。
    //
    //  置き場は %appdata%\TalleRex（環境変数 SOLSAVIK_APPLIMIT_DIR で変え
    //  られます）。
    // =====================================================================
    internal static class Store
    {
        /// <summary>
        /// The environment variable, when set, replaces the AppData folder.
        /// </summary>
        public static readonly string Dir = Environment.GetEnvironmentVariable("SOLSAVIK_APPLIMIT_DIR") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalleRex");

        public static string SettingsPath { get { return Path.Combine(Dir, "settings.ini"); } }
        private static string BeatPath { get { return Path.Combine(Dir, "beat.txt"); } }
        private static string LogPath { get { return Path.Combine(Dir, "log.txt"); } }
        private static string DayPath(string key) { return Path.Combine(Dir, "days", key + ".txt"); }

        private static string Read(string p)
        {
            // A missing or unreadable file yields null rather than an exception.
            try { return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null; }
            catch (Exception) { return null; }
        }

        private static bool Write(string p, string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                string tmp = p + ".tmp"; // 途中で電源が落ちても、読める壊れ方をしない
                File.WriteAllText(tmp, text, Encoding.UTF8);
                // File.Move fails when the target exists, so the old file is removed just before
                // the finished temporary file takes its place.
                if (File.Exists(p)) { File.Delete(p); }
                File.Move(tmp, p);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static bool HasSettings { get { return File.Exists(SettingsPath); } }

        /// <summary>
        /// A missing settings file reaches Settings.Load as an empty string.
        /// </summary>
        public static Settings LoadSettings() { return Settings.Load(Read(SettingsPath) ?? ""); }
        public static bool SaveSettings(Settings s) { return Write(SettingsPath, s.Save()); }

        public static Day LoadDay(string key)
        {
            string t = Read(DayPath(key));
            // A day with no file starts as an empty Day.
            Day d = t == null ? new Day() : Day.Load(t);
            d.Date = key; // .txt 側に嘘が書かれていても、ファイル名を正にする
            return d;
        }

        public static bool SaveDay(Day d) { return Write(DayPath(d.Date), d.Save()); }

        /// 出来事の日記。
        public static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + text + "\r\n", Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Empty lines are dropped and the newest come first, so max 3 over ten lines returns the
        /// last three in reverse order.
        /// </summary>
        public static string[] LogLines(int max)
        {
            string t = Read(LogPath);
            if (t == null) { return new string[0]; }
            string[] all = t.Replace("\r", "").Split('\n');
            return Array.FindAll(all, delegate(string x) { return x.Length > 0; })
                        .Reverse().Take(max).ToArray(); // 新しいほうから
        }

        // ---------- 鼓動（「とめていた時間」を残すため） ----------
        // 立っているあいだ 60 秒ごとに書きます。ファイル 1 枚。
        public static void Beat(bool ending)
        {
            // Writes "<ticks> run" while running and "<ticks> end" from Quit.
            Write(BeatPath, DateTime.Now.Ticks + (ending ? " end" : " run"));
        }

        public static DateTime LastBeat(out bool ended)
        {
            ended = false;
            string t = Read(BeatPath);
            if (t == null) { return DateTime.MinValue; }
            string[] p = t.Trim().Split(' ');
            // A file without a second word counts as not ended.
            ended = p.Length > 1 && p[1] == "end";
            long ticks;
            // Unparsable or non-positive ticks give MinValue, which CheckGap treats as having no
            // heartbeat.
            return long.TryParse(p[0], out ticks) && ticks > 0 ? new DateTime(ticks) : DateTime.MinValue;
        }
    }
}
