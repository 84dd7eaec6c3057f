using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.Util.Type
{
    /// <summary>
    /// Band names of prediction (model) frames: one band per analysis factor.
    /// </summary>
    public partial class BandNames
    {
        /// <summary>
        /// Band names of the model frames as a prediction file holds them: per analysis (in the
        /// order of GetAnalysis) the bands of its model frame, named "analyseUid_factorUid"; with
        /// realName the factor's name instead, where the factor is known.
        /// </summary>
        public static BandNames FromModelFrames(RtFrameStackList frameStackList, bool realName)
        {
            var names = new BandNames();
            foreach (var analyse in frameStackList.GetAnalysis(false))
            {
                foreach (var name in frameStackList[0].ModelFrame(analyse).BandNames)
                {
                    var factor = realName ? FindFactor(analyse, name) : null;
                    names.Add(factor?.Name ?? name);
                }
            }

            return names;
        }

        private static Factor FindFactor(Analyse analyse, string bandName)
        {
            var prefix = analyse.Uid + "_";
            if (!bandName.StartsWith(prefix)) return null;
            var uid = bandName[prefix.Length..];
            return FactorHolder.GetFactorByUid(uid, analyse.PropertyFactors) ??
                   FactorHolder.GetFactorByUid(uid, analyse.CategoryFactors);
        }

        /// <summary>
        /// Index of the band that holds the analysis' factor ("analyseUid_factorUid"), -1 if none.
        /// </summary>
        public int GetBandLayer(Analyse analyse, Factor factor) =>
            analyse == null || factor == null ? -1 : IndexOf(analyse.Uid + "_" + factor.Uid);
    }
}
