namespace NorviNex.Smart
{
    /// <summary>Engine-owned copy of the calibrate session geometry the refit's chip-rise
    /// conversion takes: low/high/reference flow, air-per-flow slope and a 1000 cfm
    /// reference; the ventilation term RG0 defaults to 0.030 K/W.</summary>
    public sealed class LearnGeometry
    {
        public double QLoCfm { get; init; }
        public double QHiCfm { get; init; }
        public double QRefCfm { get; init; }
        public double CAirPerCfm { get; init; }
        public double Q1000Cfm { get; init; }
        /// <summary>
        /// 0.030 applies only when the initializer leaves RG0KPerW unset.
        /// </summary>
        public double RG0KPerW { get; init; } = 0.030;
        /// <summary>
        /// Valid checks neither Q1000Cfm nor RG0KPerW, and it needs strictly QLo &lt; QHi.
        /// </summary>
        public bool Valid => QLoCfm > 0 && QHiCfm > QLoCfm && QRefCfm > 0 && CAirPerCfm > 0;
    }

    public sealed class LearnProposal
    {
        public double Value { get; init; }
        public double Sigma { get; init; }
        public double? TodayValue { get; init; }
        public double? TodaySigma { get; init; }
    }
}
