using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Stray light correction from the workflow's "strayLightValues" element: one value per band,
    /// separated by ';', each the stray light of that band in raw signal units at the integration
    /// time given by the "integrationTime" attribute (none: the values apply at any integration
    /// time; else they scale with it). The stray light is subtracted from raw data before the dark
    /// reference.
    /// </summary>
    public class StrayLightManager
    {
        public float[] Values = [];

        public float? IntegrationTime;

        private FloatMatrix[] _blockVectors = [];

        public StrayLightManager()
        {
        }

        public StrayLightManager(XmlNode node)
        {
            Values = node.InnerText.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(RtDataFormat.ToNumberFloat).ToArray();
            var integrationTime = XmlParserHelper.GetAttribute(node, "integrationTime");
            if (integrationTime != null)
            {
                IntegrationTime = RtDataFormat.ToNumberFloat(integrationTime);
            }
        }

        public void Save(XmlElement settings)
        {
            var element = settings.AddElement("strayLightValues",
                string.Join(";", Values.Select(v => v.ToString(CultureInfo.InvariantCulture))));
            if (IntegrationTime != null)
            {
                element.SetAttribute("integrationTime", IntegrationTime.Value.ToString(CultureInfo.InvariantCulture));
            }
        }

        private float Scale(IntegrationTime integrationTime) =>
            IntegrationTime is > 0 && integrationTime is { Value: > 0 } ? integrationTime.Value / IntegrationTime.Value : 1f;

        private float Value(int band) => band < Values.Length ? Values[band] : 0f;

        /// <summary>
        /// Prepares the stray light of every band, in signal units, for the frames of the given size
        /// (one column vector per block, all the same).
        /// </summary>
        public void UpdateStrayLightMatrix(IntegrationTime integrationTime, LineWidth lineWidth, BandCount bandCount,
            MaxSignal maxSignal, int blocks)
        {
            var scale = Scale(integrationTime);
            _blockVectors = new FloatMatrix[blocks];
            for (var block = 0; block < blocks; block++)
            {
                var vector = new FloatMatrix(bandCount.Value);
                for (var band = 0; band < bandCount.Value; band++)
                {
                    vector[band] = -Value(band) * scale;
                }

                _blockVectors[block] = vector;
            }
        }

        /// <summary>
        /// Subtracts the stray light from each column (pixel) of the block's raw data.
        /// </summary>
        public void Apply(FloatMatrix matrix, int block)
        {
            if (block < _blockVectors.Length && _blockVectors[block].Rows == matrix.Rows)
            {
                matrix.AddiColumnVector(_blockVectors[block]);
            }
        }

        /// <summary>
        /// Subtracts the stray light from a white reference average. Where the frame holds only the
        /// bands listed in incIdxArray, row i is band incIdxArray[i].
        /// </summary>
        public void ApplyWhite(FloatFrame frame, int[] incIdxArray)
        {
            // The white's own integration time is not known here, so the values apply as given.
            var scale = Scale(null);
            var selected = incIdxArray != null && incIdxArray.Length == frame.Rows.Value;
            for (var row = 0; row < frame.Rows.Value; row++)
            {
                var value = Value(selected ? incIdxArray[row] : row) * scale;
                for (var column = 0; column < frame.Columns.Value; column++)
                {
                    frame[row, column] -= value;
                }
            }
        }
    }
}
