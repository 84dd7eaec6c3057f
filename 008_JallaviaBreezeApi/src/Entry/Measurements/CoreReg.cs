/*
 * Models core depth registration as an ordered list of lines, each holding areas that either add
 * length to a running depth or reset it to a fixed true depth. CoreReg reads and writes itself as
 * a "depth" XML element, and each line and area writes its own child element, so the reader and
 * the writer must keep the same element and attribute names. GetEndDepth walks the areas to turn a
 * start depth into an end depth, and GetMaxEndDepth applies it to each measurement file of a set
 * of groups through DepthMeasurement, which loads only the metadata and depth parts of a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Measurements
{
    public class CoreReg
    {
        /// <summary>
        /// BottomToTop only changes what InvertedOrder and OrderedLines report; GetEndDepth still
        /// walks Lines in list order.
        /// </summary>
        public enum AccumulationOrder { TopToBottom, BottomToTop };
        /// <summary>
        /// These names are written as the "type" attribute of each area; CoreLine maps Core, Ruble
        /// and Loss to CoreArea, Comp to CompArea and True to TrueDepth.
        /// </summary>
        public enum DepthMode { Core, True, Ruble, Loss, Comp };

        public List<CoreLine> Lines = new List<CoreLine>();

        public readonly int LineWidth;
        public readonly string Direction;
        public readonly AccumulationOrder Order;
        public readonly int Version;

        /// <summary>
        /// New registrations get Version 1, while the XML constructor falls back to 0 when the
        /// attribute is missing; GetMaxEndDepth passes the version to
        /// SpatialDescriptor.GetSiFactor, so it takes part in choosing the unit factor for depths.
        /// </summary>
        public CoreReg(int lineWidth = 50, string direction = "Vertical", AccumulationOrder order = AccumulationOrder.TopToBottom)
        {
            LineWidth = lineWidth;
            Direction = direction;
            Order = order;

            Version = 1;
        }

        public CoreReg(XmlNode item)
        {
            // Each missing attribute falls back to the same default as the other constructor,
            // except version, which becomes 0 rather than 1.
            LineWidth = XmlParserHelper.GetIntAttribute(item, "width", 50);
            Direction = XmlParserHelper.GetAttribute(item, "direction", "Vertical");
            Order = XmlParserHelper.GetAttribute(item, "order").ToEnum(AccumulationOrder.TopToBottom);
            Version = XmlParserHelper.GetIntAttribute(item, "version", 0);

            // Lines are kept in document order, which is the order GetEndDepth and WriteXml use.
            foreach (var node in XmlParserHelper.GetNodeList(item, "line"))
            {
                Lines.Add(new CoreLine(node));
            }
        }

        public void WriteXml(XmlElement node)
        {
            // Everything goes under one new "depth" child, the element name both measurement
            // readers look for when they build a CoreReg.
            var depth = XmlParserHelper.AddElement(node, "depth");
            XmlParserHelper.SetAttribute(depth, "width", LineWidth);
            XmlParserHelper.SetAttribute(depth, "direction", Direction);
            XmlParserHelper.SetAttribute(depth, "order", Order.ToString());
            XmlParserHelper.SetAttribute(depth, "version", Version);

            foreach (var coreline in Lines)
            {
                coreline.WriteXml(depth);
            }
        }

        public bool InvertedOrder => Order != AccumulationOrder.TopToBottom;

        /// <summary>
        /// AsEnumerable selects the LINQ Reverse, which is deferred and leaves Lines untouched;
        /// List&lt;T&gt;.Reverse would reverse the list in place and return nothing.
        /// </summary>
        public IEnumerable<CoreLine> OrderedLines => InvertedOrder ? Lines.AsEnumerable().Reverse() : Lines;

        /// <summary>
        /// Loads every measurement file of every group from disk, so the cost grows with the number
        /// of files. Returns 0 when no file has a depth log, and depths never go below 0. The
        /// workflow gives the measurements their default unit.
        /// </summary>
        public static double GetMaxEndDepth(List<Group> groups, RtWorkflow workflow)
        {
            var maxEndDepth = 0.0;
            foreach (var group in groups)
            {
                foreach (var xmlFile in group.GetMeasurementXmlFiles())
                {
                    // DepthMeasurement is built with a null workflow, so Workflow has to be set
                    // here before the SI factor lookup reads DefaultUnit.
                    var depthMeasurement = new DepthMeasurement(xmlFile) { Workflow = workflow };
                    // Files without a depth element leave CoreReg null and are skipped.
                    if (depthMeasurement.CoreReg != null)
                    {
                        var unitSiFactor = SpatialDescriptor.GetSiFactor(depthMeasurement.Workflow.DefaultUnit, depthMeasurement.CoreReg.Version);
                        // Example: Resolution 0.5 and a unit factor of 0.01 give x = 0.005, so a
                        // stored startDepth of 2000 becomes 10 before the areas are added.
                        var x = depthMeasurement.MetaDataProperties.GetNumber("Resolution", 1.0) * unitSiFactor;
                        var startDepth = depthMeasurement.Properties.GetPropertyNumber("logging/startDepth", 0.0) * x;
                        var endDepth = depthMeasurement.CoreReg.GetEndDepth(startDepth);
                        maxEndDepth = Math.Max(maxEndDepth, endDepth);
                    }
                }
            }

            return maxEndDepth;
        }

        public double GetEndDepth(double actualDepth)
        {
            // Example: start 10, a core area from 0 to 5 gives 15, a comp area with Number 3 and
            // StepLength 2 gives 21, a true depth of 30 sets 30, and a later core area from 100 to
            // 120 ends at 50.
            foreach (var line in Lines)
            {
                foreach (var area in line.Areas)
                {
                    // CompArea derives from CoreArea, so it has to be tested first; otherwise it
                    // would match the CoreArea branch and add End - Start instead of Number *
                    // StepLength.
                    if (area is CompArea compArea)
                    {
                        actualDepth += compArea.Number * compArea.StepLength;
                    }
                    else if (area is CoreArea coreArea)
                    {
                        actualDepth += coreArea.Length;
                    }
                    else if (area is TrueDepth trueDepth)
                    {
                        // A true depth replaces the running total, so nothing walked before it
                        // affects the result.
                        actualDepth = trueDepth.Depth;
                    }
                }
            }

            return actualDepth;
        }
        
        public class CoreLine
        {
            /// <summary>
            /// Order matters here: GetEndDepth applies areas in list order and a TrueDepth resets
            /// the total.
            /// </summary>
            public readonly List<CoreType> Areas = new List<CoreType>();

            public int Position;

            public CoreLine(int position)
            {
                Position = position;
            }

            public CoreLine(XmlNode node)
            {
                // Areas is still empty at this point, so a missing position attribute gives 0.
                Position = XmlParserHelper.GetIntAttribute(node, "position", Areas.Count);
                foreach (var aitem in XmlParserHelper.GetNodeList(node, "area"))
                {
                    // Core is the fallback handed to ToEnum when the type attribute is missing.
                    var type = XmlParserHelper.GetAttribute(aitem, "type").ToEnum(DepthMode.Core);
                    switch (type)
                    {
                        case DepthMode.Core:
                        case DepthMode.Ruble:
                        case DepthMode.Loss:
                            Areas.Add(new CoreArea(type, this, aitem));
                            break;
                        case DepthMode.Comp:
                            Areas.Add(new CompArea(this, aitem));
                            break;
                        case DepthMode.True:
                            Areas.Add(new TrueDepth(this, aitem));
                            break;
                    }
                }
            }

            public void WriteXml(XmlElement node)
            {
                var line = XmlParserHelper.AddElement(node, "line");
                XmlParserHelper.SetAttribute(line, "position", Position);

                foreach (var item in Areas)
                {
                    item.WriteXml(line);
                }
            }
        }

        public abstract class CoreType
        {
            /// <summary>
            /// Written as the "type" attribute and read back by CoreLine to choose which subclass
            /// to create.
            /// </summary>
            public DepthMode Mode;
            /// <summary>
            /// Back-reference to the owning line; it is not written to XML and is restored through
            /// the constructors that take the line.
            /// </summary>
            public CoreLine Line;

            protected CoreType(DepthMode mode, CoreLine line)
            {
                Mode = mode;
                Line = line;
            }

            public virtual XmlElement WriteXml(XmlElement node)
            {
                // Subclasses call this first and then add their own attributes to the returned
                // element.
                var area = XmlParserHelper.AddElement(node, "area");
                area.SetAttribute("type", Mode.ToString());
                return area;
            }
        }

        public class CoreArea : CoreType
        {
            public int Start;
            public int End;

            public CoreArea(DepthMode type, CoreLine line, int start, int end) : base(type, line)
            {
                Start = start;
                End = end;
            }

            public CoreArea(DepthMode type, CoreLine line, XmlNode aitem) : base(type, line)
            {
                Start = XmlParserHelper.GetIntAttribute(aitem, "start", 0);
                End = XmlParserHelper.GetIntAttribute(aitem, "end", 0);
            }

            public override XmlElement WriteXml(XmlElement node)
            {
                var xml = base.WriteXml(node);
                XmlParserHelper.SetAttribute(xml, "start", Start);
                XmlParserHelper.SetAttribute(xml, "end", End);
                return xml;
            }

            /// <summary>
            /// Negative when End is below Start; GetEndDepth adds it as it is.
            /// </summary>
            public int Length => End - Start;
        }

        public class CompArea : CoreArea
        {
            /// <summary>
            /// Depth and Gap are only stored and round-tripped through XML; GetEndDepth uses Number
            /// and StepLength alone.
            /// </summary>
            public double Depth;
            public int Number;
            public double StepLength;
            public double Gap;

            public CompArea(CoreLine line, int start, int end, double depth, int number, double stepLength, double gap) : base(DepthMode.Comp, line, start, end)
            {
                Depth = depth;
                Number = number;
                StepLength = stepLength;
                Gap = gap;
            }

            /// <summary>
            /// The base constructor reads start and end from the same element, so those attributes
            /// survive a round trip even though the depth calculation does not use them.
            /// </summary>
            public CompArea(CoreLine line, XmlNode aitem) : base(DepthMode.Comp, line, aitem)
            {
                Depth = XmlParserHelper.GetDoubleAttribute(aitem, "depth", 0.0);
                Number = XmlParserHelper.GetIntAttribute(aitem, "number", 0);
                StepLength = XmlParserHelper.GetDoubleAttribute(aitem, "stepLength", 0);
                Gap = XmlParserHelper.GetDoubleAttribute(aitem, "gap", 0);
            }

            public override XmlElement WriteXml(XmlElement node)
            {
                var xml = base.WriteXml(node);
                XmlParserHelper.SetAttribute(xml, "depth", Depth);
                XmlParserHelper.SetAttribute(xml, "number", Number);
                XmlParserHelper.SetAttribute(xml, "stepLength", StepLength);
                XmlParserHelper.SetAttribute(xml, "gap", Gap);
                return xml;
            }
        }

        public class TrueDepth : CoreType
        {
            /// <summary>
            /// Stored and written but not used by GetEndDepth, which reads only Depth.
            /// </summary>
            public int Position;
            public double Depth;

            public TrueDepth(CoreLine line, double depth, int position = 0) : base(DepthMode.True, line)
            {
                Position = position;
                Depth = depth;
            }

            public TrueDepth(CoreLine line, XmlNode aitem) : base(DepthMode.True, line)
            {
                Position = XmlParserHelper.GetIntAttribute(aitem, "position", 0);
                Depth = XmlParserHelper.GetDoubleAttribute(aitem, "depth", 0.0);
            }

            public override XmlElement WriteXml(XmlElement node)
            {
                var xml = base.WriteXml(node);
                XmlParserHelper.SetAttribute(xml, "position", Position);
                XmlParserHelper.SetAttribute(xml, "depth", Depth);
                return xml;
            }
        }

        /// <summary>
        /// Reads only the metadata and depth children of the root and skips samples, comments,
        /// settings and descriptors.
        /// </summary>
        public class DepthMeasurement : Measurement
        {
            /// <summary>
            /// Passing null leaves the base class without a workflow; the caller sets Workflow
            /// afterwards, as GetMaxEndDepth does.
            /// </summary>
            public DepthMeasurement(string xmlFile) : base(null)
            {
                var rootNode = XmlParserHelper.ParseXmlRoot(XmlParserHelper.ParseXmlNodeListFromFile(xmlFile), "measurement", "sample");
                foreach (XmlNode node in rootNode.ChildNodes)
                {
                    var name = node.LocalName;
                    if (name.Equals("metadata"))
                    {
                        MetaDataProperties.Parse(node);
                    }
                    else if (name.Equals("depth"))
                    {
                        CoreReg = new CoreReg(node);
                    }
                }
            }
        }
    }
}
