/*
 * Text parameter holding a factor uid, defaulting to id. SetValue stores both the factor and its
 * uid. Factor searches every study in MasterCache for that uid and returns the first match,
 * falling back to the stored factor.
 */
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Factors;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class WorkflowFactorParameter : TextParameter
    {
        private Factor _factor;

        public WorkflowFactorParameter(string name) : base(name, "id")
        {

        }

        public override bool SetValue(object value)
        {
            // A value that is not a Factor makes the cast throw; a null value throws when its Uid
            // is read.
            _factor = (Factor)value;
            ValueStr = _factor.Uid;
            return true;
        }

        public override object ValueObj => Factor;

        public virtual Factor Factor
        {
            get
            {
                var uid = ValueStr;
                foreach (var study in MasterCache.Instance.StudyList)
                {
                    var factor = study.FactorHolder.GetFactorByUid(uid);
                    if (factor != null)
                    {
                        return factor;
                    }
                }
                return _factor;
            }
        }
    }
}
