/*
 * Preflight context and result for a tuning run. TunePreflightContext is an init-only snapshot of
 * inputs to the checks, with Cfg, Health and Ring required and the other collections defaulting to
 * empty. TunePreflightResult gathers TuneCheckDto entries, may carry a role map and a schedule
 * plan, and Dto turns them into a TunePreflightDto.
 */
namespace NorviNex.Smart.Tune
{
    using System.Collections.Generic;

    public sealed class TunePreflightContext
    {
        public required TordeMexConfig Cfg { get; init; }
        public string Kind { get; init; } = TunePolicy.Standard;
        public IReadOnlyList<string> Owned { get; init; } = System.Array.Empty<string>();
        public SentinelReportDto Report { get; init; } = new();
        public IReadOnlyDictionary<string, SentinelChannelOut> SenChannels { get; init; } =
            new Dictionary<string, SentinelChannelOut>();
        public bool ExecutorIdle { get; init; } = true;
        public required DriverHealth Health { get; init; }
        public bool FailsafeHold { get; init; }
        public bool WatchdogTripped { get; init; }
        public bool Released { get; init; }
        public bool Emergency { get; init; }
        public bool Guard { get; init; }
        public int ManualPins { get; init; }
        public bool Calibrating { get; init; }
        public bool Identifying { get; init; }
        public required RecorderRing Ring { get; init; }
        public IReadOnlyList<RowView> Rows { get; init; } = System.Array.Empty<RowView>();
        public IReadOnlyDictionary<string, double> LastWritten { get; init; } =
            new Dictionary<string, double>();
        public IReadOnlySet<string> Fights { get; init; } = new HashSet<string>();
        public IReadOnlyDictionary<string, long> LastFaultMs { get; init; } =
            new Dictionary<string, long>();
        public long NowMs { get; init; }
        public bool? HelperGpuOk { get; init; }
        public bool AllowBusy { get; init; }
    }

    public sealed class TunePreflightResult
    {
        public List<TuneCheckDto> Checks { get; } = new();
        /// <summary>
        /// Only a failed check with level "block" makes the run not ready; failed checks at any
        /// other level count as warnings, and an empty list counts as ready.
        /// </summary>
        public bool Ready => System.Linq.Enumerable.All(Checks, c => c.Ok || c.Level != "block");
        public RoleMap? Map { get; set; }
        public TuneSchedulePlan? Plan { get; set; }

        public TunePreflightDto Dto()
        {
            var dto = new TunePreflightDto { Ready = Ready, Checks = Checks };
            if (Plan != null)
            {
                foreach (var p in Plan.Phases)
                {
                    // Skipped phases stay in the list with duration 0, so the DTO keeps one entry
                    // per planned phase in plan order.
                    dto.Phases.Add(new TunePhaseDurDto { Id = p.Id, DurS = p.Skipped ? 0d : p.DurS });
                }

                // TotalS is copied from the plan, not summed from the entries above.
                dto.TotalS = Plan.TotalS;
            }

            return dto;
        }
    }
}
