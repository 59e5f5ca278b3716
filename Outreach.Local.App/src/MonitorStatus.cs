/*
 * Immutable snapshot of a reader device's connection, identity, clock and read counters. Because
 * it is a record with init-only properties, a change is made by creating a new copy, for example
 * with a with-expression.
 */
using System;

namespace Outreach.Local.App
{
    public sealed record MonitorStatus
    {
        public bool Connected { get; init; }
        public string Transport { get; init; }
        public string DeviceMac { get; init; }
        public string IpAddress { get; init; }
        /// <summary>
        /// These nullable values can stay null, which keeps "not reported" apart from a reported
        /// zero or default.
        /// </summary>
        public int? BatteryPercent { get; init; }
        public DateTime? ReaderClock { get; init; }
        public DateTimeOffset? ReaderClockSeenAt { get; init; }
        public string Gps { get; init; }
        public byte? DeviceType { get; init; }
        public long StoredReads { get; init; }
        public long AlreadyHeldReads { get; init; }
        public long MalformedBlocks { get; init; }
        public string LastMessage { get; init; }
    }
}
