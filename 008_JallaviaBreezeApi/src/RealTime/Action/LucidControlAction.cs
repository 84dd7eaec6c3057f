/*
 * Drives one channel of a LucidControl analog output module from a descriptor value on each
 * sample. Init finds the chosen descriptor node, then opens and identifies the device on the
 * configured COM port. It reads the output range from the device type name and parses the
 * groupings text into either a per-class value list or input and output ranges. Perform maps the
 * sample's descriptor value to an output value and writes it to the channel. A static per-port
 * usage count, shared by all instances, lets CleanUp close a port only when its last user releases
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NLog;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Action
{
    public class LucidControlAction : AbstractActionFunction
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly object UsageLock = new object();
        /// <summary>
        /// Number of live instances holding each COM port. It is read or written only under
        /// UsageLock, and an entry is removed once its count drops to zero.
        /// </summary>
        private static readonly Dictionary<string, int> UsageCount = new Dictionary<string, int>();

        private readonly TextParameter _comPortParameter;
        private readonly NumberParameter _channelParameter;
        private readonly TextParameter _groupingsParameter;
        private readonly TextParameter _nodeIdParameter;
        private DescriptorTreeNode? _descriptorTreeNode;
        /// <summary>
        /// Output value per class index; it is filled only for classification descriptors.
        /// </summary>
        private List<float>? _listOfValues;
        private byte _channel;
        private bool _isCurrent;
        private bool _isClassification;
        /// <summary>
        /// Output bounds parsed from the device type name; they become the output range when the
        /// groupings text has no '=' part.
        /// </summary>
        private int _minOutputValue;
        private int _maxOutputValue;
        private float _minInputValue;
        private float _maxInputValue;
        /// <summary>
        /// Output range used both for scaling and for clamping non-classification values.
        /// </summary>
        private float _specifiedMinOutputValue;
        private float _specifiedMaxOutputValue;
        /// <summary>
        /// Port this instance has counted in UsageCount, or null when it holds none, so ReleasePort
        /// can run more than once without decrementing twice.
        /// </summary>
        private string? _usedComPort;

        public LucidControlAction(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(_comPortParameter = new TextParameter("comPort", ""));
            AddParameter(_channelParameter = new NumberParameter("channel", 0));
            AddParameter(_groupingsParameter = new TextParameter("groupings", ""));
            AddParameter(_nodeIdParameter = new IdParameter("nodeId"));
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            var comPort = _comPortParameter.Text;

            var descriptorNodes = SegmentationNode.GetFirstSegmentationPortOrRoot(node).GetDescriptorNodes(true);
            var descriptorNode = descriptorNodes.FirstOrDefault((n) => n.Id == _nodeIdParameter.NodeString);
            // Init fails with ArgumentNullException when no descriptor node below the first
            // segmentation port or root has the configured id.
            _descriptorTreeNode = descriptorNode ?? throw new ArgumentNullException(nameof(descriptorNode));

            _isClassification = _descriptorTreeNode.Analyse.Method.IsClassification;

            // The cast to byte keeps only the low 8 bits, so a channel of 256 would become 0.
            _channel = (byte)(_channelParameter.GetValueInt());

            var lucidIoVariant = LucidControlDeviceHolder.Instance.GetDevice(comPort, false);
            // Init stops here, before any port is counted, when the holder returns no open analog
            // output device for the port.
            if (lucidIoVariant is not lucidio.LucidControlAO analogDevice || analogDevice.IsOpened() != true)
            {
                throw new ArgumentException($"Failed to open connection to device: PORT={comPort} MODEL=AO(4|8)");
            }
            // The port is counted only once the device is known to be open, so the release on
            // identify failure below and the one in CleanUp balance this call.
            AcquirePort(comPort);

            lucidio.IoReturn result;
            lock (analogDevice) // Use device object for lock because id_request and id_answer should be in pair
            {
                result = analogDevice.Identify();
            }

            if (result != lucidio.IoReturn.SUCCESS)
            {
                ReleasePort();
                throw new ArgumentException($"Failed to identify LucidControl device on {comPort}: {result}");
            }

            // This flag selects whether Perform sends values as ValueCUS4 or ValueVOS4; the two
            // type codes are taken as they stand.
            _isCurrent = analogDevice.GetDeviceTypeGeneral() == 0x1100 
                         || analogDevice.GetDeviceTypeGeneral() == 0x1101;
            Logger.Trace("DEVICE CLASS:     " + analogDevice.GetDeviceClassName());
            Logger.Trace($"FIRMWARE REV:     {analogDevice.GetRevisionFw()}");
            Logger.Trace($"HARDWARE REV:     {analogDevice.GetRevisionHw()}");
            Logger.Trace($"DEVICE SNR:       {analogDevice.GetDeviceSnr()}");
            Logger.Trace($"IS_CURRENT:       {_isCurrent}");

            // The device type name is split on underscores and its first part dropped. A name such
            // as A_0_20MA gives ["0", "20MA"], so min is 0 and max is 20 once the trailing M and A
            // are trimmed.
            string[] typeArray = analogDevice.GetDeviceType().ToString().Split('_')[1..];
            _minOutputValue = int.Parse(typeArray[0]);
            _maxOutputValue = int.Parse(typeArray[1].TrimEnd('M', 'A'));
            // For example, a name such as A_10_10 gives 10 and 10, which becomes a range of -10 to
            // 10.
            if (_minOutputValue == _maxOutputValue) // if min is same as max then it means that is should go negative
            {
                _minOutputValue = -_minOutputValue;
            }

            if (_isClassification)
            {
                // Each number, split on ';' or '-', becomes the output for the class index equal
                // to its position; "1;2.5;4" sends 2.5 for class 1. The invariant culture makes
                // the decimal separator a dot.
                _listOfValues = _groupingsParameter.Text.Split(';', '-')
                    .Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToList();
            }
            else
            {
                var text = _groupingsParameter.Text;
                // Text before any '=' holds the input range. "0-100=2-8" gives input 0 to 100 and
                // output 2 to 8, while "0-100" alone uses the device range.
                var inputMinMax = text.Split('=')[0].Split(';', '-');
                _minInputValue = float.Parse(inputMinMax[0], CultureInfo.InvariantCulture);
                _maxInputValue = float.Parse(inputMinMax[1], CultureInfo.InvariantCulture);
                if (text.Contains('=')) // check if output values are specified ie., 'analysis output min max=newMin-newMax'
                {
                    var outputMinMax = text.Split('=').Last().Split(';', '-');
                    _specifiedMinOutputValue = float.Parse(outputMinMax[0], CultureInfo.InvariantCulture);
                    _specifiedMaxOutputValue = float.Parse(outputMinMax[1], CultureInfo.InvariantCulture);
                }
                else
                {
                    _specifiedMinOutputValue = _minOutputValue;
                    _specifiedMaxOutputValue = _maxOutputValue;
                }
            }
        }

        public override void CleanUp()
        {
            base.CleanUp();
            ReleasePort();
        }

        public override void Perform(FunctionTreeNode? node, Sample sample, RtFramesAndRefs? framesAndRefs,
            ISpatialObject? spatialObject)
        {
            float value; // Scaled from Min<->Max input
            if (_isClassification)
            {
                // The descriptor value is truncated to an int class index. An index outside the
                // grouping list skips the write and only logs a warning.
                var valueInt = (int)sample.DescriptorHolder[_descriptorTreeNode.Id];
                if (valueInt < 0 || valueInt >= _listOfValues.Count)
                {
                    Logger.Warn("Class outside of action list: " + valueInt);
                    return;
                }

                value = _listOfValues[valueInt];
            }
            else
            {
                var x = sample.DescriptorHolder[_descriptorTreeNode.Id];
                if (x < _minInputValue)
                {
                    // Values outside the input range are clamped to the output range, the one
                    // given after '=' or else the device's.
                    value = _specifiedMinOutputValue;
                }
                else if (x > _maxInputValue)
                {
                    value = _specifiedMaxOutputValue;
                }
                else
                {
                    // Linear map from the input range to the output range. With input 0 to 100 and
                    // output 2 to 8, x = 25 gives 6 * 0.25 + 2 = 3.5.
                    var inputRange = _maxInputValue - _minInputValue;
                    value = (_specifiedMaxOutputValue - _specifiedMinOutputValue)
                            * ((x - _minInputValue) / inputRange) + _specifiedMinOutputValue;
                }
            }

            // The device is fetched again on each call, using the same port text that Init used,
            // rather than being stored.
            var device = LucidControlDeviceHolder.Instance.GetDevice(_comPortParameter.Text, false) as lucidio.LucidControlAO;

            lucidio.IoReturn result;
            lock (device) // Use device object for lock because id_request and id_answer should be in pair
            {
                result = _isCurrent
                    ? device.SetIo(_channel, new lucidio.ValueCUS4(value))
                    : device.SetIo(_channel, new lucidio.ValueVOS4(value));
            }

            // A failed write only logs a warning; later samples are still written.
            if (result != lucidio.IoReturn.SUCCESS)
            {
                Logger.Warn(
                    $"Failed to set analog output value: {value} - state: {result.ToString()}");
            }
        }

        /// <summary>
        /// Increments the shared count for the port and records it as held by this instance.
        /// </summary>
        private void AcquirePort(string comPort)
        {
            lock (UsageLock)
            {
                UsageCount[comPort] = UsageCount.GetValueOrDefault(comPort) + 1;
                _usedComPort = comPort;
            }
        }

        /// <summary>
        /// Decrements the shared count for the held port and closes the device through the holder
        /// once no other instance uses it. Two actions on one port close it only at the second
        /// release. Does nothing when no port is held.
        /// </summary>
        private void ReleasePort()
        {
            lock (UsageLock)
            {
                if (_usedComPort == null)
                {
                    return;
                }

                var count = UsageCount.GetValueOrDefault(_usedComPort) - 1;
                if (count <= 0)
                {
                    UsageCount.Remove(_usedComPort);
                    LucidControlDeviceHolder.Instance.CloseDeviceOnPort(_usedComPort);
                }
                else
                {
                    UsageCount[_usedComPort] = count;
                }
                _usedComPort = null;
            }
        }

        /// <summary>
        /// Info type named LucidControlAction whose CreateFunction builds a new LucidControlAction
        /// from this info.
        /// </summary>
        public class Info : AbstractActionInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new LucidControlAction(this);
            }

            public override string Name => "LucidControlAction";
        }
    }
}
