using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Client.Core
{
    /// <summary>
    /// How a client shows the scanned image: scan direction and the horizontal and vertical
    /// orientation. Stored in the workflow's "visualization" settings element.
    /// </summary>
    public class Visualization
    {
        public string Direction { get; set; } = "vertical";
        public string HorizontalDirection { get; set; } = "right";
        public string VerticalDirection { get; set; } = "up";

        public void Save(XmlElement settings)
        {
            var element = settings.AddElement("visualization");
            element.SetAttribute("direction", Direction);
            element.SetAttribute("horizontalDirection", HorizontalDirection);
            element.SetAttribute("verticalDirection", VerticalDirection);
        }
    }
}
