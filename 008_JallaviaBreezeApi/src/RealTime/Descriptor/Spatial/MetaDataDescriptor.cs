/*
 * Exposes a measurement's recorded properties as outputs, one per MetaData member in declaration
 * order. Each value is looked up in the measurement's metadata properties by the member's name.
 * FileSize is the exception and comes from the raw file's length on disk. Without a measurement,
 * Perform returns null instead of an array.
 */
using System;
using System.IO;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial
{
    public sealed class MetaDataDescriptor : AbstractDescriptor
    {
        public class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new MetaDataDescriptor(this);
            }

            public override string Name
            {
                get { return "MetaDataValues"; }
            }
        }

        private enum MetaData
        {
            Frames,
            MaxSignal,
            FrameRate,
            Wavelength,
            IntegrationTime,
            Length,
            PixelsPerLine,
            FieldOfView,
            Resolution,
            Speed,
            DroppedFrames,
            FileSize
        }

        public MetaDataDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            // Outputs and Perform both walk Enum.GetValues, so their order matches; reordering or
            // adding members shifts every later output.
            foreach (var enums in Enum.GetValues(typeof (MetaData)))
            {
                AddOutput(enums.ToString());
            }
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject obj)
        {
            var measurement = framesAndRefs.Measurement;
            if (measurement == null)
            {
                return null;
            }

            var metaDataProperties = measurement.MetaDataProperties;
            // FileInfo.Length throws FileNotFoundException when the raw file does not exist.
            var fileInfo = new FileInfo(measurement.RawFile.File);
            var enums = Enum.GetValues(typeof (MetaData));
            var data = new float[enums.Length];
            var index = 0;
            foreach (var value in enums)
            {
                if (value.Equals(MetaData.FileSize))
                {
                    // Bytes divided by 1,000,000; for example, 2,500,000 bytes gives 2.5.
                    data[index++] = (float)(fileInfo.Length / 1000000.0);
                }
                else
                {
                    // Looked up under the member name exactly as written, for example "FrameRate",
                    // with 0 passed as the second argument.
                    data[index++] = metaDataProperties.GetNumberFloat(value.ToString(), 0);
                }
            }
            return data;
        }
    }
}
