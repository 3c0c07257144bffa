/*
 * Decides how much authority smart control gets, as a level from curves (2) to full (5) plus a
 * reason string. GateInput collects the flags. Decide walks an ordered chain of checks and returns
 * at the first that fails, so earlier checks take precedence over later ones. RaiseOnly reruns
 * Decide on a copy with the power and limit-cycle flags cleared. Trust turns confidence, CUSUM
 * states, suspect sensors and a trim clamp into a 0–1 score with reasons.
 */
using System;
using System.Collections.Generic;

namespace NorviNex.Smart
{
    /// <summary>Mutable gate inputs.</summary>
    public sealed class GateInput
    {
        public bool Fixed;
        public string FixedWhy;
        public bool ModelUsable;
        public double Trust;
        public bool DayOne;
        public bool Calibrated;
        public bool AnySuspect;
        public bool NeedsCpu;
        public bool NeedsGpu;
        public string Confidence = "none";
        public string CusumState = "none";
        public bool LimitCycleDemoted;
        public string ActiveLevel = "auto";     // "auto"|"prudent"|"lite"|"curves"
        public string CpuSource = "none";
        public string GpuSource = "none";
        public bool FanFault;
        public bool OverCeiling;
        public bool SubmodelUnbound;
        public bool SentinelOn = true;
        public int PairsSinceStart;
        public bool Recovering;
        public bool WasFull;                    // 0.5 trust threshold if yes
        public bool RelearnCpuLoop;
        public bool RelearnGpu;
        public bool ServesCpuLoop;
        public bool ServesGpu;
        /// <summary>
        /// MemberwiseClone gives a shallow copy, but every field is a value type or an immutable
        /// string, so editing the copy leaves the original unchanged.
        /// </summary>
        public GateInput Clone() => (GateInput)MemberwiseClone();
    }

    /// <summary>Gate chain. Returns (level, reason); reason null at level 5.</summary>
    public static class ActiveGate
    {
        /// <summary>
        /// Ranks CUSUM states by severity; null and unknown strings rank 0, the same as "none".
        /// </summary>
        public static int CusumRank(string s) => s switch
        {
            "alarm" => 4,
            "cool" => 3,
            "amber" => 2,
            "green" => 1,
            _ => 0,
        };

        /// <summary>
        /// On a tie the first argument wins, and a null winner is reported as "none"; for example
        /// ("amber", "cool") gives "cool".
        /// </summary>
        public static string WorstCusum(string a, string b) =>
            (CusumRank(a) >= CusumRank(b) ? (a ?? "none") : (b ?? "none"));

        public static (int Level, string Reason) Decide(GateInput g)
        {
            if (g is null) return (SmartLevel.Curves, "invalid");
            if (g.Fixed) return (SmartLevel.Curves, g.FixedWhy ?? "excluded");
            if (!g.SentinelOn) return (SmartLevel.Prudent, "sentinelOff");
            // Power loss counts only for a power reading the header needs whose source isn't
            // "sensor". This check comes before the user setting, so no user choice lifts the lite
            // demotion.
            if ((g.NeedsCpu && g.CpuSource != "sensor") || (g.NeedsGpu && g.GpuSource != "sensor"))
                return (SmartLevel.Lite, "powerLost");
            if (g.LimitCycleDemoted) return (SmartLevel.Lite, "limitCycle");
            // Any ActiveLevel other than "auto" is taken as a user choice; unrecognised strings
            // map to prudent.
            if (g.ActiveLevel == "prudent" || g.ActiveLevel != "auto")
                return (g.ActiveLevel switch { "lite" => SmartLevel.Lite, "curves" => SmartLevel.Curves, _ => SmartLevel.Prudent },
                    "user");
            if (!g.ModelUsable)
                return (SmartLevel.Prudent, "priors");
            if ((g.RelearnCpuLoop && g.ServesCpuLoop) || (g.RelearnGpu && g.ServesGpu))
                return (SmartLevel.Prudent, "relearn");
            // A null confidence, or any value other than medium or high, holds the level at
            // prudent.
            if (g.Confidence is not ("medium" or "high"))
                return (SmartLevel.Prudent, "confidence");
            if (g.DayOne)
                return (SmartLevel.Prudent, "firstDay");
            // At least 60 pairs since start are needed before full is possible.
            if (g.PairsSinceStart < 60)
                return (SmartLevel.Prudent, "validating");
            if (g.CusumState == "alarm")
                return (SmartLevel.Prudent, "cusum");
            if (g.CusumState == "cool")
                return (SmartLevel.Prudent, "cusumCool");
            // Hysteresis: with WasFull set, trust may fall to 0.5 before demotion, while entry
            // from below needs 0.55. For example, 0.52 keeps a full header but does not promote a
            // prudent one. The negated comparison also demotes a NaN trust.
            double need = g.WasFull ? 0.5 : 0.55;
            if (!(g.Trust >= need))
                return (SmartLevel.Prudent, "trust");
            if (!g.Calibrated)
                return (SmartLevel.Prudent, "uncalibrated");
            if (g.AnySuspect)
                return (SmartLevel.Prudent, "sensorSuspect");
            if (g.SubmodelUnbound)
                return (SmartLevel.Prudent, "sensorUnbound");
            if (g.FanFault)
                return (SmartLevel.Prudent, "fanFault");
            if (g.OverCeiling)
                return (SmartLevel.Prudent, "overCeiling");
            if (g.Recovering)
                return (SmartLevel.Prudent, "recovering");
            return (SmartLevel.Full, null);
        }

        /// <summary>True unless Decide, ignoring power loss, would reach full level.</summary>
        public static bool RaiseOnly(GateInput g)
        {
            if (g is null) return true;  // conservative: Decide invalid path serves curves
            if (g.LimitCycleDemoted) return true;  // independent of power
            // The clone lets the flags be cleared without touching the caller's input.
            var noPower = g.Clone();
            noPower.NeedsCpu = false;
            noPower.NeedsGpu = false;
            noPower.LimitCycleDemoted = false;
            // This stays true whenever any other gate keeps the level below full, such as a user
            // choice or low trust, so power loss alone never makes it true.
            return Decide(noPower).Level != SmartLevel.Full;
        }

        /// <summary>Effective trust: (value, reasons).</summary>
        public static (double Trust, List<string> Reasons) Trust(
            bool usable, string confidence, string cusumCoolant, string cusumGpu,
            int suspectKinds, bool trimClamped)
        {
            var reasons = new List<string>();
            double f;
            // An unusable model starts from 0.30 whatever the confidence.
            if (!usable)
            {
                f = 0.30;
                reasons.Add("priors");
            }
            else switch (confidence)
            {
                case "high": f = 1.0; break;
                case "medium": f = 0.8; reasons.Add("confMedium"); break;
                case "low": f = 0.45; reasons.Add("confLow"); break;
                // An unknown or null confidence scores below "low" (0.30) yet reports the same
                // confLow reason.
                default: f = 0.30; reasons.Add("confLow"); break;
            }
            double w = 1.0;
            bool a = false, c = false, coolType = false;
            // Both CUSUM states multiply into one weight, and each reason is added once even when
            // both streams share a state. For example, alarm plus amber gives 0.4 × 0.75 = 0.3;
            // "green" and "none" leave the weight unchanged.
            foreach (string s in new[] { cusumCoolant, cusumGpu })
            {
                switch (s)
                {
                    case "alarm": w *= 0.4; a = true; break;
                    case "amber": w *= 0.75; c = true; break;
                    case "cool": w *= 0.8; coolType = true; break;
                }
            }
            if (a) reasons.Add("cusumAlarm");
            if (c) reasons.Add("cusumAmber");
            if (coolType) reasons.Add("cusumCool");
            if (suspectKinds > 0)
            {
                // Each suspect kind costs 15 %: two kinds give 0.85² ≈ 0.72.
                w *= System.Math.Pow(0.85, suspectKinds);
                reasons.Add("sensorSuspect");
            }
            if (trimClamped)
            {
                w *= 0.7;
                reasons.Add("trimClamp");
            }
            // Worked example: medium (0.8), one amber (0.75) and a clamped trim (0.7) give 0.8 ×
            // 0.75 × 0.7 = 0.42. A non-finite product yields 0.
            double t = System.Math.Round(f * w, 2);
            return (double.IsFinite(t) ? System.Math.Clamp(t, 0.0, 1.0) : 0.0, reasons);
        }
    }

    public static class SmartLevel
    {
        /// <summary>
        /// Levels are ordered integers, so a higher number means more authority.
        /// </summary>
        public const int Curves = 2;
        public const int Lite = 3;
        public const int Prudent = 4;
        public const int Full = 5;

        /// <summary>
        /// Any value other than 3, 4 or 5 is named "curves".
        /// </summary>
        public static string Name(int l) => l switch
        {
            Full => "full",
            Prudent => "prudent",
            Lite => "lite",
            _ => "curves",
        };
    }
}
