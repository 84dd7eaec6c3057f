/*
 * Plain data model for a workflow that Newtonsoft.Json reads and writes. It holds descriptive
 * fields, descriptors, an analysis tree, visualization, a thumbnail and a list of analyses. Each
 * analysis carries its properties and its categories, and each category carries its classes. The
 * nested types hold no logic beyond ToString formatting, so any rule about which fields must be
 * filled lives in the code that builds or reads these objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jallavia.Breeze.Client.Core;
using Jallavia.Hardware.Device;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Jallavia.Breeze.Api.Entry
{
    public class Workflow
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string SegmentationName { get; set; }
        public string SegmentationId { get; set; }
        public string Description { get; set; }
        public string CreatedTime { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// StringEnumConverter writes the enum as its member name rather than its number, and reads
        /// it back by name.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public RtPredictionModeType RtPredictionModeType { get; set; }

        /// <summary>
        /// Descriptors starts out null, so it is left out of the JSON entirely until something
        /// assigns a list.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<Descriptor> Descriptors { get; set; }
        public GraphNode AnalyseTree { get; set; }
        public Client.Core.Visualization Visualization { get; set; }
        public string Thumbnail { get; set; }

        /// <summary>
        /// Analyses starts as an empty list, so it is written as an empty array by default and is
        /// only left out if set to null. On reading, Json.NET's default handling fills this
        /// existing list rather than replacing it.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<Analysis> Analyses { get; set; } = new List<Analysis>();

        /// <summary>
        /// Flat description of one object; the optional string and list members are dropped from
        /// the JSON when they are null.
        /// </summary>
        public class ObjectDescriptor
        {			
            public string Type { get; set; }
            public string Name { get; set; }
            public int Index { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Analyse { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Id { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string DescriptorId { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public List<Class> Classes { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool Result { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool Thumbnail { get; set; }

            public override string ToString()
            {
                // The class count is appended only when Classes is set. For example, Type "A",
                // Name "B", Index 2, Id "x" and three classes gives "Type: A, Name: B, Index: 2,
                // Id: x, + 3 Classes".
                return $"Type: {Type}, Name: {Name}, Index: {Index}, Id: {Id}{(Classes != null ? $", + {Classes.Count} Classes" : "")}";
            }
        }
        public class Descriptor
        {
            public string Name { get; set; }
            public string Id { get; set; }
            public string AnalysisId { get; set; }
            /// <summary>
            /// Result, Thumbnail and FactorId have internal setters, so outside this assembly they
            /// are read-only.
            /// </summary>
            public bool Result { get; internal set; }
            public bool Thumbnail { get; internal set; }
            public string FactorId { get; internal set; }

            public override string ToString()
            {
                return "Name: " + Name + ", Analysis: " + AnalysisId;
            }
        }
        /// <summary>
        /// Descriptor that also carries a numeric value; its only constructor takes the name, the
        /// analysis id and the value together.
        /// </summary>
        public class ValueDescriptor : Descriptor
        {
            public float Value { get; set; }

            public ValueDescriptor(string name, string analysisId, float value)
            {
                Name = name;
                AnalysisId = analysisId;
                Value = value;
            }

            public override string ToString()
            {
                // InvariantCulture keeps the decimal point as '.' whatever the machine's culture,
                // so 0.5 prints as "0.5" and not "0,5".
                return $"Name: {Name}, Analysis: {AnalysisId}, Value: {Value.ToString(CultureInfo.InvariantCulture)}";
            }
        }
        public class Analysis
        {
            public string Id { get; set; }
            public int Index { get; set; }
            public string Name { get; set; }
            public bool IsSample { get; set; }
            public string Method { get; set; }
            public List<Property> Properties { get; set; }
            public List<Category> Categories { get; set; }

            /// <summary>
            /// Also internally set, so callers outside the assembly can only read it.
            /// </summary>
            public int PixelLineUsage { get; internal set; }

            public class Property
            {
                public string Id { get; set; }
                public string Name { get; set; }
                public float Min { get; set; }
                public float Max { get; set; }

                public override string ToString()
                {
                    return Name;
                }
            }
            public class Category
            {
                public string Id { get; set; }
                public string Name { get; set; }
                public bool IsSample { get; set; }
                /// <summary>
                /// Starts as an empty list, so a category with no classes never yields a null
                /// Classes.
                /// </summary>
                public List<Class> Classes { get; set; } = new List<Class>();

                public override string ToString()
                {
                    return Name;
                }
                public class Class
                {
                    public string Name { get; set; }
                    public string Color { get; set; }
                    public int Index { get; set; }

                    public override string ToString()
                    {
                        // Prints index, name and color separated by commas, e.g. index 1, name
                        // "Leaf" and color "green" give "1, Leaf, green".
                        return $"{Index}, {Name}, {Color}";
                    }
                }
            }
        }
    }
}
