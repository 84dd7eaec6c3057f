/*
 * Action that refreshes the camera's dark reference during prediction. It closes the shutter,
 * waits, has the reference handler take a new dark reference, and then reopens the shutter, even
 * if taking the reference throws.
 */
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.References;

namespace Jallavia.Breeze.Api.RealTime.Action;

public class DarkReferenceAction : AbstractActionFunction
{
    public class ActionInfo : AbstractActionInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new DarkReferenceAction(this);
        }

        public override string Name => "DarkReferenceAction";
    }

    public DarkReferenceAction(AbstractBreezeFunctionInfo info) : base(info)
    {
    }
    
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    
    public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        ReferenceHandler handler = framesAndRefs.ReferenceHandler;
        // The action runs only while the handler is predicting; in any other state the call
        // returns at once and leaves the shutter untouched.
        if (handler.State != ReferenceHandler.RuntimeState.Predicting)
        {
            return;
        }
        
        try
        {
            framesAndRefs.Camera.CloseShutter();
            // Blocks the calling thread for 300 ms between closing the shutter and taking the
            // reference.
            Thread.Sleep(300);
            handler.TakeDarkReference(null, framesAndRefs.Camera, ReferenceHandler.ReferenceAction.Take, SpectralReference.ReferenceType.Dark);
            Logger.Info("Dark referene has been updated");
        }
        finally
        {
            framesAndRefs.Camera.OpenShutter();
        }
    }
}
