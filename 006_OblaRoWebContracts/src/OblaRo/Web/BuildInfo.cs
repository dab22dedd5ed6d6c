using System;

namespace OblaRo.Web
{
    internal static class BuildInfo
    {
        private static DateTime _dateTime = new DateTime(2026, 9, 4, 17, 8, 22);
        private static TimeSpan _offset = new TimeSpan(0L);
        public static DateTime DateTime { get { return _dateTime; } }
        public static TimeSpan Offset { get { return _offset; } }
        public static int BuildYear { get { return _dateTime.Year; } }
        public static int BuildMonth { get { return _dateTime.Month; } }
        public static int BuildDay { get { return _dateTime.Day; } }
        public static int BuildHour { get { return _dateTime.Hour; } }
        public static int BuildMinute { get { return _dateTime.Minute; } }
        public static int BuildSecond { get { return _dateTime.Second; } }
        #if DEBUG
        public static readonly bool IsDebug = true;
        #else
        public static readonly bool IsDebug = false;
        #endif
    }
}
