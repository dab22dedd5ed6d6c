/*
 * Exposes a fixed build timestamp, split into its components as static read-only properties, along
 * with a debug flag.
 */
using System;

namespace OblaRo
{
    public static class BuildInfo
    {
        /// <summary>
        /// Every Build property reads this single value, so changing it here updates all of them
        /// consistently.
        /// </summary>
        private static DateTime _dateTime = new DateTime(2026, 7, 12, 11, 55, 32);

        public static DateTime DateTime => _dateTime;

        public static int BuildYear => _dateTime.Year;

        public static int BuildMonth => _dateTime.Month;

        public static int BuildDay => _dateTime.Day;

        public static int BuildHour => _dateTime.Hour;

        public static int BuildMinute => _dateTime.Minute;

        public static int BuildSecond => _dateTime.Second;

        public static readonly bool IsDebug = false;
    }
}
