/*
 * Lazily created process-wide singleton that forwards StudyList and AnalyseList to an injected
 * IMasterCacheInterface. The provider is supplied through SetMasterCacheInterface and must be set
 * before StudyList is read.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.Entry
{
    public class MasterCache
    {
        private static MasterCache _instance;

        /// <summary>
        /// Created on first access. After ClearInstance, the next access creates a new instance
        /// whose interface stays unset until SetMasterCacheInterface is called again.
        /// </summary>
        public static MasterCache Instance => _instance ??= new MasterCache();

        public interface IMasterCacheInterface
        {
            RtWorkflowList StudyList { get; }

            AnalyseList AnalyseList { get; }
        }

        private IMasterCacheInterface _masterCacheInterface;

        public RtWorkflowList StudyList
        {
            get
            {
                // This has no null check, unlike AnalyseList, so reading it before an interface is
                // set throws a NullReferenceException.
                return _masterCacheInterface.StudyList;
            }
        }

        public AnalyseList AnalyseList
        {
            get
            {
                if (_masterCacheInterface == null)
                {
                    // With no interface set, it returns a new AnalyseList constructed with null
                    // instead of throwing.
                    return new AnalyseList(null);
                }
                return _masterCacheInterface.AnalyseList;
            }
        }

        public static void ClearInstance()
        {
            _instance = null;
        }

        public void SetMasterCacheInterface(IMasterCacheInterface masterCacheInterface)
        {
            _masterCacheInterface = masterCacheInterface;
        }
    }
}
