/*
 * Two plain data holders: an input bundle (CPU class, analysis input and result, fitted priors,
 * sensor ids, a Tjmax) and a result bundle (scenarios, headline, gaming plan, learned codes).
 */
using System.Collections.Generic;

namespace NorviNex.Smart.Tune
{
    public sealed class BeforeAfterInput
    {
        public string CpuClass { get; init; }
        public AnalysisInput A { get; init; } = new AnalysisInput();
        public AnalysisResult R { get; init; } = new AnalysisResult();
        public SmartPriors Fitted { get; init; } = new SmartPriors();
        public IReadOnlyDictionary<string, string> SensorIds { get; init; }
            = new Dictionary<string, string>();
        /// <summary>
        /// Defaults to 95 °C unless the initializer sets it.
        /// </summary>
        public double TjmaxC { get; init; } = 95.0;

    }

    public sealed class BeforeAfterResult
    {
        public List<TuneScenarioDto> Scenarios { get; } = new List<TuneScenarioDto>();
        public TuneHeadlineDto Headline { get; set; } = new TuneHeadlineDto();
        /// <summary>
        /// Plain field with no initializer, so null until assigned.
        /// </summary>
        public SmartPlanDto GamingPlan;
        public double LastChangeK;
        public List<TuneLearnedCodeDto> Learned { get; } = new List<TuneLearnedCodeDto>();
    }

    }
