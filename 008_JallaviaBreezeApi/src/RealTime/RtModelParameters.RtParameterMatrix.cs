using System.Xml;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime
{
    public partial class RtModelParameters
    {
        public partial class RtParameterMatrix
        {
            /// <summary>
            /// Reads a "matrix" parameter: text "[rows,columns]v,v,..." filled row by row; empty
            /// text gives no matrix.
            /// </summary>
            public RtParameterMatrix(XmlNode node) : base(XmlParserHelper.GetAttribute(node, "name"))
            {
                var rows = ParseFloatArray(node.InnerText.Trim());
                Matrix = rows != null ? new FloatMatrix(rows) : null;
            }
        }
    }
}
