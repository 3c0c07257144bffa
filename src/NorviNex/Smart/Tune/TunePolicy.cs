/*
 * Holds the fixed numbers for a tuning run and the phase tables for its three kinds, "standard",
 * "quick" and "precise", each phase given as an id and a duration. The helpers below map between
 * kinds and tables: RoleOf folds a precise phase id onto the standard id whose role it shares,
 * ExtractPhase goes the other way, and WindowIds expands standard ids into precise ones. KindOf
 * and KindOfPhases turn a kind string or a list of phase ids into one of the three kind constants,
 * and LevelOfRequest sorts a stop reason into level "A2" or "A3". All members are static, and the
 * tables are shared arrays.
 */
namespace NorviNex.Smart.Tune
{
    using System;
    using System.Collections.Generic;

    public static class TunePolicy
    {
        /// <summary>
        /// The kind strings are compared with ordinal equality in != and switch, so they are
        /// case-sensitive, and KindOf turns any other value into Standard.
        /// </summary>
        public const string Standard = "standard";
        public const string Quick = "quick";
        public const string Precise = "precise";

        /// <summary>
        /// Each total equals the sum of its phase table's durations: standard
        /// 30+60+150+180+60+120+60+90 = 750, quick 40+120+60+20 = 240, precise adds up to 1470. The
        /// totals are separate constants, not computed from the tables, so changing a table row
        /// means changing the matching total by hand.
        /// </summary>
        public const double StandardTotalS = 750d;
        public const double QuickTotalS = 240d;
        public const double PreciseTotalS = 1470d;

        public const double P3MidRadPct = 50d;
        public const double CpuHalfFrac = 0.5d;
        public const double R8RadPct = 70d;
        public const double GpuStepPct = 75d;
        public const double ExhaustLowPct = 40d;
        public const double PreciseStepAtS = 30d;
        public const double ExhaustHighPct = 100d;
        public const double PreciseFitBudgetMs = 30000d;

        public const double RdwLinearLo = 0.85d;
        public const double RdwLinearHi = 1.15d;

        public const double IdleFanPct = 50d;
        public const double IdleGpuPct = 40d;
        public const double P3RadPct = 40d;
        public const double P4PushPct = 100d;
        public const double P4PullPct = 30d;
        public const double P5RadPct = 70d;
        public const double LoadAirPct = 60d;
        public const double P5GpuPct = 50d;
        public const double P5FeedHighPct = 100d;
        public const double P5FeedLowPct = 30d;
        public const double CooldownHoldS = 30d;
        public const double QuickCooldownHoldS = 20d;

        public const double HeaderCurrentCapPct = 85d;

        public const double FreeWindowS = 10d;
        public const double PlateauMeanLastS = 4d;
        public const double CpuHighFrac = 0.9d;
        public const double CpuWithGpuFrac = 0.6d;
        public const double GpuFrac = 0.8d;
        public const double TargetCapFrac = 0.95d;
        public const double CpuPlateauMinW = 40d;
        public const double GpuPlateauMinW = 60d;
        public const double P3CoolantEndC = 50d;
        public const double P3TctlBelowTjmaxK = 2d;
        public const double P3TctlHoldS = 20d;
        public const double P3MinRunS = 30d;
        public const double PlanLeadS = 15d;
        public const double PlanDeadlineMs = 200d;

        public const double CoolantHardC = 55d;
        public const double GpuCoreHardC = 88d;
        public const double HotspotHardC = 100d;
        public const double MemHardC = 100d;
        public const double TctlHardC = 96d;
        public const double TctlThrottleC = 95d;
        public const double A1BelowK = 5d;
        public const double DrillMinC = 20d;
        public const double TctlHardHoldS = 2d;
        public const double TctlThrottleHoldS = 10d;
        public const double TctlThrottlePowerFrac = 0.7d;
        public const double A1Factor = 0.75d;
        public const int A1MaxPerDomain = 2;
        public const double A1PowerFrac = 1.1d;
        public const double A1PowerHoldS = 2d;
        public const double A1RearmK = 2d;
        public const double A1RearmFrac = 0.05d;
        public const double A1RearmS = 20d;
        public const double LoadNotDetectedFrac = 0.5d;
        public const double LoadNotDetectedAfterS = 15d;
        public const double NotIdleCpuW = 60d;
        public const double NotIdleGpuW = 80d;
        public const double SensorSuspectS = 2d;
        public const double SensorBadS = 2d;
        public const double PumpLowFrac = 0.5d;
        public const double PumpLowS = 2d;
        public const double PumpZeroS = 1d;
        public const double StallZeroS = 3d;
        public const double StallLowFrac = 0.5d;
        public const double StallLowS = 5d;
        public const int LeaseLapseMs = 3000;
        public const int HelperStatusLostMs = 2000;
        public const int TickLateMs = 1000;
        public const int LoopStalledMs = 1500;
        public const double OverPowerFrac = 1.3d;
        public const double OverPowerS = 3d;
        public const double PowerEmaS = 2d;
        public const double HoldBaselineK = 5d;
        public const double HoldCooledS = 30d;
        public const double HoldMinS = 60d;
        public const double HoldMaxS = 300d;
        /// <summary>
        /// These equal HoldMinS and HoldMaxS times 1000 (60 × 1000 = 60000, 300 × 1000 = 300000) as
        /// ints, and the two pairs are separate constants that must be kept in step.
        /// </summary>
        public const int FaultHoldMinMs = 60000;
        public const int FaultHoldMaxMs = 300000;
        public const int TerminateGraceMs = 1500;
        public const int HelperCreatedBeforeBeginMs = 120000;
        public const string HelperExe = "tordemex-load.exe";

        public const int PreflightHistoryRows = 240;
        public const double IdleCpuMaxW = 60d;
        public const double IdleGpuMaxW = 80d;
        public const double StartCoolantMaxC = 40d;
        public const double StartGpuCoreMaxC = 55d;
        public const double IdleBaseFracOfPpt = 0.55d;
        public const double IdleBaseFracOfGpuMax = 0.3d;
        public const double IdleSteadyStdW = 8d;
        public const double IdleSteadySwingW = 25d;
        public const int IdleWindowRows = 480;
        public const double PumpTachMinFrac = 0.7d;
        public const double PumpMinDutyPct = 60d;
        public const long FanFaultRecentMs = 3600000L;

        public const int CaptureRows = 6400;
        public const int CaptureHeaders = 32;
        /// <summary>
        /// The Cap values are distinct powers of two (1, 2, 4 … 64), so several can be OR-ed into
        /// one byte and each tested with a bitwise AND; the top bit (128) is still free.
        /// </summary>
        public const byte CapFloor = 1;
        public const byte CapA1 = 2;
        public const byte CapHold = 4;
        public const byte CapGuard = 8;
        public const byte CapSuspect = 16;
        public const byte CapSchedule = 32;
        public const byte CapRadFloor = 64;

        public const double SigmaCoolant = 0.4d;
        public const double SigmaTctl = 1.1d;
        public const double SigmaGpu = 0.4d;
        public const double SigmaHotMem = 0.6d;
        public const double SigmaCase = 0.4d;
        public const double FlaggedWeight = 0.3d;
        public const double HuberK = 1.5d;
        public const double TctlFitMinW = 60d;
        public const double TctlSettledFrac = 0.03d;
        public const int LmMaxIter = 50;
        public const int LiveMaxIter = 20;
        public const double LmLambda0 = 0.01d;
        public const double LmUp = 10d;
        public const double LmDown = 3d;
        public const double LmRelCost = 1e-06d;
        public const double LmStepNorm = 1e-05d;
        public const double JacStep = 0.0001d;
        public const double FitBudgetMs = 20000d;
        public const double PrelimBudgetMs = 3000d;
        public const double LiveBudgetMs = 2000d;
        public const double UnidentRelLog = 0.25d;
        public const double UnidentM = 0.12d;
        public const double UnidentGamma = 0.3d;
        public const double Z95 = 1.96d;
        public const double Z90 = 1.645d;
        public const double VifRhoMax = 0.95d;

        public const double PriorCw = 2200d;
        public const double PriorCwSpread = 1.6d;
        public const double PriorUaSpread = 1.5d;
        public const double PriorM = 0.55d;
        public const double PriorMSigma = 0.15d;
        public const double PriorRdw = 0.26d;
        public const double PriorRdwSpread = 1.3d;
        public const double PriorTauS = 5d;
        public const double PriorTauSpread = 2d;
        public const double PriorRho4Spread = 1.3d;
        public const double PriorTambRoomSigma = 1.5d;
        public const double PriorTambEstSigma = 3d;
        public const double TambMinC = 15d;
        public const double TambMaxC = 35d;
        public const double PriorCg = 1500d;
        public const double PriorCgSpread = 1.6d;
        public const double PriorRgSpread = 1.4d;
        public const double PriorDHot = 12d;
        public const double PriorDMem = 16d;
        public const double PriorDeltaSigma = 5d;
        public const double PriorGamma = 0.6d;
        public const double PriorGammaSigma = 0.3d;
        public const double GammaMax = 1.5d;
        public const double PriorAlphaSpread = 1.5d;
        public const double TctlLagS = 1d;
        public const double Dt = 0.25d;

        public const double FitCoolantNrmse = 0.08d;
        public const double FitCoolantRms = 1.5d;
        public const double FitTctlNrmse = 0.12d;
        public const double FitGpuNrmse = 0.08d;
        public const double FitGpuRms = 2.5d;
        public const double RdwMin = 0.08d;
        public const double RdwMax = 0.5d;
        public const double CwMin = 500d;
        public const double CwMax = 8000d;
        public const double MMin = 0.3d;
        public const double MMax = 0.9d;
        public const double GHiOverLo = 1.15d;
        public const double TauWMinS = 20d;
        public const double TauWMaxS = 400d;
        public const double RgMin = 0.04d;
        public const double RgMax = 0.2d;
        public const double CgMin = 300d;
        public const double CgMax = 6000d;
        public const double TauGMinS = 5d;
        public const double TauGMaxS = 300d;
        public const double VerifyCoolantK = 2d;
        public const double VerifyGpuK = 3d;
        public const double ConsistencyFrac = 0.3d;
        public const double FloorShareMax = 0.2d;
        public const double DataDropMax = 0.05d;
        public const double DataGapMaxS = 5d;
        public const double MonotoneTolK = 0.1d;
        public const double ConfHighCoolant = 0.8d;
        public const double ConfHighGpu = 1.5d;
        public const double ConfHighSs = 2d;
        public const double ConfMedCoolant = 1.5d;
        public const double ConfMedGpu = 2.5d;
        public const double ConfMedSs = 3.5d;
        public const double ConfBudgetFrac = 0.08d;
        public const double CwMinRiseK = 8d;
        public const double QuickOkCoolK = 2d;
        public const double QuickOkGpuK = 3d;
        public const double QuickDriftCoolK = 3d;
        public const double QuickDriftGpuK = 4.5d;
        public const double BiasMaxK = 5d;

        public const double IdleCpuW = 45d;
        public const double IdleGpuW = 30d;
        public const double GamingCpuW = 110d;
        public const double GamingGpuMaxW = 380d;
        public const int FixedPointIters = 30;
        public const double FixedPointDamping = 0.5d;
        public const double HeadlineDbMin = 0.5d;
        public const double HeadlineTolK = 0.5d;
        public const double HeadlineCoolerK = 2d;

        /// <summary>
        /// Phases run in array order, and the ids are the keys that RoleOf, ExtractPhase and
        /// WindowIds match on, so renaming one means updating those switches too.
        /// </summary>
        public static readonly PhaseRow[] StandardPhases = new[]
        {
            new PhaseRow("P0", 30d), new PhaseRow("P1", 60d), new PhaseRow("P2", 150d), new PhaseRow("P3", 180d),
            new PhaseRow("P4", 60d), new PhaseRow("P5", 120d), new PhaseRow("P6", 60d), new PhaseRow("P7", 90d),
        };

        public static readonly PhaseRow[] QuickPhases = new[]
        {
            new PhaseRow("Q0", 40d), new PhaseRow("Q1", 120d), new PhaseRow("Q2", 60d), new PhaseRow("Q3", 20d),
        };

        /// <summary>
        /// R3 and R4 share role P3, R5 to R7 share P4, and R9 to R11 share P5, so several precise
        /// phases can stand for one standard phase; R8 maps back to P2 even though it comes after
        /// the P4-role phases.
        /// </summary>
        public static readonly PhaseRow[] PrecisePhases = new[]
        {
            new PhaseRow("R0", 30d), new PhaseRow("R1", 60d), new PhaseRow("R2", 240d), new PhaseRow("R3", 270d),
            new PhaseRow("R4", 120d), new PhaseRow("R5", 60d), new PhaseRow("R6", 45d), new PhaseRow("R7", 45d),
            new PhaseRow("R8", 90d), new PhaseRow("R9", 180d), new PhaseRow("R10", 90d), new PhaseRow("R11", 90d),
            new PhaseRow("R12", 60d), new PhaseRow("R13", 90d),
        };

        /// <summary>
        /// Any id not listed, such as a standard "P2" or a quick "Q1", comes back unchanged, and
        /// null becomes "" so callers can compare the result without a null check.
        /// </summary>
        public static string RoleOf(string phaseId) => phaseId switch
        {
            "R0" => "P0", "R1" => "P1", "R2" => "P2", "R3" => "P3", "R4" => "P3",
            "R5" => "P4", "R6" => "P4", "R7" => "P4", "R8" => "P2", "R9" => "P5",
            "R10" => "P5", "R11" => "P5", "R12" => "P6", "R13" => "P7",
            _ => phaseId ?? "",
        };

        /// <summary>
        /// Maps a standard phase id to the first precise phase that carries its role, for example
        /// P3 → R3 (not R4), P4 → R5, P5 → R9, and P2 → R2 (never R8).
        /// </summary>
        public static string ExtractPhase(string kind, string site)
        {
            // For standard or quick runs the site id is already the phase id, so it is returned as
            // given.
            if (kind != Precise) return site;
            return site switch
            {
                "P0" => "R0", "P1" => "R1", "P2" => "R2", "P3" => "R3",
                "P4" => "R5", "P5" => "R9", "P6" => "R12", "P7" => "R13",
                _ => site,
            };
        }

        /// <summary>
        /// Turns a set of standard phase ids into the ids of the phases that cover them for the
        /// given kind, for example ("precise", "P3", "P5") gives R3, R4, R9, R10, R11.
        /// </summary>
        public static string[] WindowIds(string kind, params string[] standardIds)
        {
            // For non-precise kinds the caller's own array is returned, not a copy.
            if (kind != Precise) return standardIds;
            var ids = new List<string>();
            // Scanning PrecisePhases rather than standardIds keeps the result in run order
            // whatever order the caller passed the ids in.
            foreach (var row in PrecisePhases)
            {
                // R8 is left out even when P2 is asked for, so a P2 window covers only R2; R8 is
                // included only when passed by its own id, which the second loop picks up.
                if (row.Id != "R8" && Array.IndexOf(standardIds, RoleOf(row.Id)) >= 0) ids.Add(row.Id);
            }

            foreach (var id in standardIds)
            {
                // Ids that do not start with 'P' (for example "R8") are appended after the mapped
                // ones as given; empty strings are dropped.
                if (id.Length > 0 && id[0] != 'P') ids.Add(id);
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Infers the kind from the phase ids a run used: the first "R0" or "Q0" found decides it,
        /// and a null list, an empty list or one with neither gives Standard.
        /// </summary>
        public static string KindOfPhases(IReadOnlyList<string>? ids)
        {
            if (ids == null) return Standard;
            foreach (var id in ids)
            {
                if (id == "R0") return Precise;
                if (id == "Q0") return Quick;
            }

            return Standard;
        }

        /// <summary>
        /// Normalises a kind string so that anything other than the exact quick or precise
        /// constant, null included, is treated as Standard.
        /// </summary>
        public static string KindOf(string kind) => kind switch
        {
            Quick => Quick, Precise => Precise, _ => Standard,
        };

        /// <summary>
        /// Both sets use the ordinal comparer, so reason matching is exact and case-sensitive.
        /// </summary>
        public static readonly HashSet<string> RequestedA2 = new HashSet<string>(new[]
        {
            "user", "esc", "smartOff", "appQuit", "uiLost", "battery", "fullscreen", "logoff",
        }, StringComparer.Ordinal);

        public static readonly HashSet<string> RequestedA3 = new HashSet<string>(new[]
        {
            "whea", "helperExited", "helperError", "gpuDeviceRemoved", "helperElevated",
        }, StringComparer.Ordinal);

        /// <summary>
        /// Reasons in RequestedA2 get level A2, reasons in RequestedA3 get A3, and anything else,
        /// null included, gets A3 with the reason replaced by "unknown".
        /// </summary>
        public static (string Level, string Reason) LevelOfRequest(string? reason)
        {
            // A2 is checked first, so a reason would be graded A2 if it were ever added to both
            // sets.
            if (reason != null && RequestedA2.Contains(reason)) return ("A2", reason);
            if (reason != null && RequestedA3.Contains(reason)) return ("A3", reason);
            return ("A3", "unknown");
        }

        /// <summary>
        /// Returns the shared static array itself, so changing an element changes it for every
        /// caller and every later run.
        /// </summary>
        public static PhaseRow[] PhasesOf(string kind) => kind switch
        {
            Quick => QuickPhases, Precise => PrecisePhases, _ => StandardPhases,
        };

        public static int PhaseCount(string kind) => PhasesOf(kind).Length;
    }
}
