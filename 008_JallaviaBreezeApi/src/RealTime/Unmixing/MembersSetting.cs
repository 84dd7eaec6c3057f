/*
 * Registers the settings shared by unmixing functions: an analyse parameter limited to
 * quantification models, ten end-member file parameters and a "range" text parameter defaulting to
 * "460:980". Validate rejects a setup with no end-member file selected. Range parses the text as
 * two integers split at a colon. EndMembers gathers the chosen files in slot order, skipping slots
 * whose file is null. Later entries move up to fill the gaps, so list positions need not match
 * slot numbers.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Unmixing
{
    public class MembersSetting
    {
        public FileParameter[] EndMembersParameter { get; } = new FileParameter[10];
        private readonly AnalyseParameter _analyseParameter;

        public MembersSetting(AbstractBreezeFunction function)
        {


            function.AddParameter(_analyseParameter = new AnalyseParameter("analyse", [Entry.Analyses.Analyse.ModelType.Quantification]));
            // Counts down so endMember10 is registered first, and slot i − 1 holds endMember i.
            for (var i = EndMembersParameter.Length; i >= 1; i--)
                function.AddParameter(EndMembersParameter[i - 1] = new FileParameter("endMember" + i, ""));
            function.AddParameter(RangeParameter = new TextParameter("range", "460:980"));
        }

        public void Validate()
        {
            if (!EndMembers().Any())
                throw new Exception("No end member files are choosen");
        }

        public TextParameter RangeParameter { get; }

        public int[] Range()
        {
            var range = RangeParameter.Text.Trim();
            // Exactly one colon is required. "460:980" yields [460, 980], while "460" or "1:2:3"
            // throws.
            var rangeSplit = range.Split(":");
            if (rangeSplit.Length != 2)
            {
                throw new Exception("Invalid range: " + range);
            }

            return
            [
                RtDataFormat.ToNumberInt(rangeSplit[0]),
                RtDataFormat.ToNumberInt(rangeSplit[1])
            ];
        }

        public List<string> EndMembers()
        {
            var endMembers = new List<string>();
            // Only a null file is skipped, so the result keeps endMember1 through endMember10
            // order among the chosen files.
            foreach (var p in EndMembersParameter)
            {
                var s = p.GetFile();
                if (s != null)
                {
                    endMembers.Add(s);
                }
            }
            return endMembers;
        }

        public Entry.Analyses.Analyse Analyse()
        {
            return _analyseParameter.Analyse;
        }

        public interface IMembersInterface
        {
            ConstrainedSpectralUnmixerSetting GetSetting();
        }
    }
}
