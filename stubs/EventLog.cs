// Stand-in, off Windows only, for the Windows event log reader that App.CheckGap uses: Mono has
// none. It is a log that holds no records, so no shutdown time is found after a restart.
using System;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query) { }
        public bool ReverseDirection { get; set; }
    }

    public class EventRecord : IDisposable
    {
        public DateTime? TimeCreated { get; private set; }
        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        public EventLogReader(EventLogQuery eventQuery) { }
        public EventRecord ReadEvent() { return null; }
        public void Dispose() { }
    }
}
