/*
 * Holds init-only conductor settings: a tick period, a time box, learning switches and injected
 * callbacks for the clock, watchdog, stale counts, local offset and fights.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace NorviNex.Smart
{
    /// <summary>Conductor settings.</summary>
    public sealed class ConductorOptions
    {
        public bool Manual { get; init; }
        /// <summary>
        /// Defaults are a 2000 ms period and a 50 ms time box.
        /// </summary>
        public int PeriodMs { get; init; } = 2000;
        public double TimeBoxMs { get; init; } = 50;
        public Func<long> EpochNow { get; init; }
        public Func<bool> WatchdogTripped { get; init; }
        public Func<long> StaleCount { get; init; }
        public Func<long, TimeSpan> LocalOffset { get; init; }
        public Func<IReadOnlyCollection<string>> Fights { get; init; }
        public LearnPolicy LearnPolicy { get; init; }
        public bool Learning { get; init; } = true;
        public Func<bool> LearnFaultForTests { get; init; }
    }
}
