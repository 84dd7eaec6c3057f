using System;
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Analyses
{
    /**
     * Class contains information that is unique for each analysis, it contains a list of factors
     * and also a list of sample values instances.
     */
    public class Analyse
    {
        /// <summary>
        /// Class encapsulating the model type (target property of the analysis).
        /// </summary>
        public sealed class ModelType
        {
            /// <summary>
            /// Returns the model type description used in log files
            /// </summary>
            public string Description { get; }

            /// <summary>
            /// Value identifies the type. ToString prints its enum name, while Description holds
            /// the text used in log files; for example, Classification logs as "Category".
            /// </summary>
            public readonly InnerEnum Value;
            public enum InnerEnum
            {
                Sample,
                Classification,
                Quantification,
                Clustering
            }

            /// <summary>
            /// Represents a sample analysis, like PCA
            /// </summary>
            public static readonly ModelType Sample = new ModelType(InnerEnum.Sample, "Sample");
            /// <summary>
            /// Represents a classification analysis, e.g PLS-DA, SIMCA
            /// </summary>
            public static readonly ModelType Classification = new ModelType(InnerEnum.Classification, "Category");
            /// <summary>
            /// Represents a quantification analysis, e.g PLS
            /// </summary>
            public static readonly ModelType Quantification = new ModelType(InnerEnum.Quantification, "Property");
            /// <summary>
            /// The analysis is a KMeans clustering
            /// </summary>
            public static readonly ModelType Clustering = new ModelType(InnerEnum.Clustering, "Clustering");

            /// <summary>
            /// Each instance appears once here, in the same order as InnerEnum.
            /// </summary>
            public static IList<ModelType> Values { get; } = new List<ModelType>()
            {
                Sample,
                Classification,
                Quantification,
                Clustering
            };

            /// <summary>
            /// The constructor is internal, so the set of instances stays fixed. Equals is not
            /// overridden, so comparisons such as Type.Equals(ModelType.Classification) are
            /// reference checks against these instances.
            /// </summary>
            internal ModelType(InnerEnum value, string description)
            {
                this.Value = value;
                this.Description = description;
            }

            /// <summary>
            /// Prints the name of the model type (Sample, Quantification, Classification)
            /// </summary>
            public override string ToString()
            {
                // Returns the enum name (e.g. "Quantification"), not Description ("Property").
                return Value.ToString();
            }
        }

        /// <summary>
        /// Class encapsulating the model method.
        /// </summary>
        public sealed class ModelMethod
        {
            /// <summary>
            /// Identifier for this class.
            /// </summary>
            public readonly ModelMethodEnum Value;
            /// <summary>
            /// Enum names are persisted. Save writes ToString(), and ValueOf matches on these
            /// names, so renaming a member breaks reading existing XML.
            /// </summary>
            public enum ModelMethodEnum
            {
                SamplePca,
                QuantificationPls,
                ClassificationPlsDa,
                SimcaClassification,
                QuantificationUnmixing,
                ClassificationCurveSeparation,
                ClassificationUsgs,
                ClassificationRuntime,
                QuantificationRuntime,
                ClusteringRuntime,
                SampleRuntime,
                ClassificationPython,
                QuantificationPython
                , QuantificationExpression,
                ClassificationLabel,
                ClassificationExpression,
                ClassificationSam,
                QuantificationSaturation,
                ClassificationUnmixing,
                QuantificationMwl,
                ClassificationANN,
                ClassificationObject,
                QuantificationPcaMemory,
                QuantificationPca,
                ClassificationCluster,
                ClassificationDataSlicing,
                ClassificationRgb,
                QuantificationRgb
            }

            /// <summary>
            /// The analysis is a PCA model
            /// </summary>
            public static readonly ModelMethod SamplePca = new ModelMethod(ModelMethodEnum.SamplePca, ModelType.Sample, "PCA");
            /// <summary>
            /// The analysis is a PLS model
            /// </summary>
            public static readonly ModelMethod QuantificationPls = new ModelMethod(ModelMethodEnum.QuantificationPls, ModelType.Quantification, "PLS");
            /// <summary>
            /// The analysis is an unmixing model
            /// </summary>
            public static readonly ModelMethod QuantificationUnmixing = new ModelMethod(ModelMethodEnum.QuantificationUnmixing, ModelType.Quantification, "Unmixing");
            /// <summary>
            /// The analysis is a classification using unmixing models
            /// </summary>
            public static readonly ModelMethod ClassificationUnmixing = new ModelMethod(ModelMethodEnum.ClassificationUnmixing, ModelType.Classification, "ClassificationUnmixing");
            /// <summary>
            /// The analysis is a PLS-DA model
            /// </summary>
            public static readonly ModelMethod ClassificationPlsDa = new ModelMethod(ModelMethodEnum.ClassificationPlsDa, ModelType.Classification, "PLS-DA");
            /// <summary>
            /// The analysis is a SIMCA classification
            /// </summary>
            public static readonly ModelMethod SimcaClassification = new ModelMethod(ModelMethodEnum.SimcaClassification, ModelType.Classification, "SIMCA");
            /// <summary>
            /// The analysis is a curve separation classification
            /// </summary>
            public static readonly ModelMethod ClassificationCurveSeparation = new ModelMethod(ModelMethodEnum.ClassificationCurveSeparation, ModelType.Classification, "CurveSeparation");
            /// <summary>
            /// The analysis is a USGS classification
            /// </summary>
            public static readonly ModelMethod ClassificationUsgs = new ModelMethod(ModelMethodEnum.ClassificationUsgs, ModelType.Classification, "Usgs");
            /// <summary>
            /// The analysis is a runtime classification
            /// </summary>
            public static readonly ModelMethod ClassificationRuntime = new ModelMethod(ModelMethodEnum.ClassificationRuntime, ModelType.Classification, "ClassificationRuntime");
            /// <summary>
            /// The analysis is a quantification based on open source
            /// </summary>
            public static readonly ModelMethod QuantificationRuntime = new ModelMethod(ModelMethodEnum.QuantificationRuntime, ModelType.Quantification, "QuantificationRuntime");
            /// <summary>
            /// The analysis is a clustering based on open source
            /// </summary>
            public static readonly ModelMethod ClusteringRuntime = new ModelMethod(ModelMethodEnum.ClusteringRuntime, ModelType.Clustering, "Clustering");
            /// <summary>
            /// The analysis is a quantification based on expression
            /// </summary>
            public static readonly ModelMethod QuantificationExpression = new ModelMethod(ModelMethodEnum.QuantificationExpression, ModelType.Quantification, "Expression");
            /// <summary>
            /// The analysis is a label classification defined by a classification workflow
            /// </summary>
            public static readonly ModelMethod ClassificationLabel = new ModelMethod(ModelMethodEnum.ClassificationLabel, ModelType.Classification, "Label");
            /// <summary>
            /// The analysis is a classification based on an expression
            /// </summary>
            public static readonly ModelMethod ClassificationExpression = new ModelMethod(ModelMethodEnum.ClassificationExpression, ModelType.Classification, "ClassificationExpression");
            /// <summary>
            /// The analysis is a classification based on SAM
            /// </summary>
            public static readonly ModelMethod ClassificationSam = new ModelMethod(ModelMethodEnum.ClassificationSam, ModelType.Classification, "ClassificationSam");
            /// <summary>
            /// The analysis is an unmixing model based on saturation
            /// </summary>
            public static readonly ModelMethod QuantificationSaturation = new ModelMethod(ModelMethodEnum.QuantificationSaturation, ModelType.Quantification, "QuantificationSaturation");
            public static readonly ModelMethod QuantificationMwl = new ModelMethod(ModelMethodEnum.QuantificationMwl, ModelType.Quantification, "QuantificationMwl");
            /// <summary>
            /// The analysis is a machine learning classification (using ANN)
            /// </summary>
            public static readonly ModelMethod ClassificationMlAnn = new ModelMethod(ModelMethodEnum.ClassificationANN, ModelType.Classification, "ClassificationMlAnn");
            /// <summary>
            /// The analysis is a object detection classification
            /// </summary>
            public static readonly ModelMethod ClassificationObject = new ModelMethod(ModelMethodEnum.ClassificationObject, ModelType.Classification, "ClassificationObject");
            /// <summary>
            /// The analysis is a runtime sample model
            /// </summary>
            public static readonly ModelMethod SampleRuntime = new ModelMethod(ModelMethodEnum.SampleRuntime, ModelType.Sample, "SampleRuntime");
            /// <summary>
            /// The analysis is a PCA memory quantification
            /// </summary>
            public static readonly ModelMethod QuantificationPcaMemory = new ModelMethod(ModelMethodEnum.QuantificationPcaMemory, ModelType.Quantification, "QuantificationPcaMemory");
            /// <summary>
            /// The analysis is a PCA quantification
            /// </summary>
            public static readonly ModelMethod QuantificationPca = new ModelMethod(ModelMethodEnum.QuantificationPca, ModelType.Quantification, "QuantificationPca");
            /// <summary>
            /// The analysis is a clustering classification
            /// </summary>
            public static readonly ModelMethod ClassificationCluster = new ModelMethod(ModelMethodEnum.ClassificationCluster, ModelType.Classification, "ClassificationCluster");
            /// <summary>
            /// The analysis is a data slicing classification
            /// </summary>
            public static readonly ModelMethod ClassificationDataSlicing = new ModelMethod(ModelMethodEnum.ClassificationDataSlicing, ModelType.Classification, "DataSlicing");
            /// <summary>
            /// The analysis is a RGB classification
            /// </summary>
            public static readonly ModelMethod ClassificationRgb = new ModelMethod(ModelMethodEnum.ClassificationRgb, ModelType.Classification, "RGB");
            /// <summary>
            /// The analysis is a pseudo RGB quantification
            /// </summary>
            public static readonly ModelMethod QuantificationRgb = new ModelMethod(ModelMethodEnum.QuantificationRgb, ModelType.Quantification, "PseudoRGB");
            /// <summary>
            /// The analysis is a python classification
            /// </summary>
            public static readonly ModelMethod ClassificationPython = new ModelMethod(ModelMethodEnum.ClassificationPython, ModelType.Classification, "ClassificationPython");

            /// <summary>
            /// ValueOf searches only this list. A method instance must be listed here to be
            /// readable from XML.
            /// </summary>
            public static IList<ModelMethod> Values { get; } = new List<ModelMethod>()
            {
                SamplePca,
                QuantificationPls,
                ClassificationPlsDa,
                SimcaClassification,
                QuantificationUnmixing,
                ClassificationCurveSeparation,
                ClassificationUsgs,
                ClassificationRuntime,
                QuantificationRuntime,
                ClusteringRuntime,
                QuantificationExpression,
                ClassificationLabel,
                ClassificationExpression,
                ClassificationSam,
                QuantificationSaturation,
                ClassificationUnmixing,
                QuantificationMwl,
                ClassificationMlAnn,
                ClassificationObject,
                SampleRuntime,
                QuantificationPcaMemory,
                QuantificationPca,
                ClassificationCluster,
                ClassificationDataSlicing,
                ClassificationRgb,
                QuantificationRgb,
                ClassificationPython
            };

            /// <summary>
            /// The ModelType given here drives IsClassification, IsSample and Analyse.FactorList.
            /// </summary>
            internal ModelMethod(ModelMethodEnum value, ModelType type, string method)
            {
                this.Value = value;
                this.Type = type;
                this.Method = method;
            }

            /// <returns> true if it's a classification analysis </returns>
            public bool IsClassification
            {
                // This is a reference comparison against the shared ModelType instance.
                get { return Type.Equals(ModelType.Classification); }
            }

            /// <returns> true if it’s a sample analysis </returns>
            public bool IsSample
            {
                get { return Type.Equals(ModelType.Sample); }
            }

            /// <returns> true if it’s a machine learning analysis </returns>
            public bool IsML
            {
                // Only these three enum values count as machine learning.
                get { return Value.Equals(ModelMethodEnum.ClassificationRuntime) || Value.Equals(ModelMethodEnum.ClassificationPython) || Value.Equals(ModelMethodEnum.QuantificationRuntime); }
            }

            /// <summary>
            /// Returns the type (PCA, PLS, etc)
            /// </summary>
            public string Method { get; }

            /// <summary>
            /// Returns the model type
            /// </summary>
            public ModelType Type { get; }

            /// <summary>
            /// Returns the enum name, the form saved in XML and accepted by ValueOf. Method holds
            /// the display text instead, e.g. "PLS-DA".
            /// </summary>
            public override string ToString()
            {
                return Value.ToString();
            }

            /// <summary>
            /// Gets a model method by name e.g. QuantificationPls
            /// </summary>
            /// <exception cref="System.ArgumentException"> if model method does not exist </exception>
            public static ModelMethod ValueOf(string name)
            {
                // This is a linear, case-insensitive scan, so "quantificationpls" matches
                // QuantificationPls.
                foreach (var modelMethod in Values)
                {
                    if (modelMethod.Value.ToString().EqualsIgnoreCase(name))
                    {
                        return modelMethod;
                    }
                }

                // The exception message is just the name that was not found.
                throw new ArgumentException(name);
            }

            /// <summary>
            /// Returns true if the chosen method for this model supports reuse.
            /// For example, reuse is not supported for the cluster method because it returns nominal results that cannot be reused
            /// </summary>
            public bool SupportReuse()
            {
                // Both cluster-based methods give nominal results, so they are the only ones that
                // refuse reuse.
                if (Value.Equals(ModelMethodEnum.ClusteringRuntime) || Value.Equals(ModelMethodEnum.ClassificationCluster))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Construct a new empty analysis.
        /// </summary>
        public Analyse() : this(new AnalyseList())
        {
            // Defaults to PLS-DA. The analysis is registered in a fresh list whose Workflow is
            // null.
            _method = ModelMethod.ClassificationPlsDa;
        }

        /// <summary>
        /// Get the index of the analysis
        /// </summary>
        public int Index;
        /// <summary>
        /// Holds both category and property factors. It is created on construction, so it is never
        /// null.
        /// </summary>
        public FactorHolder FactorHolder { get; } = new FactorHolder();
        private readonly ModelMethod _method;
        public RtWorkflow.ReferenceConvertTo? ConvertTo;

        /// <summary>
        /// Construct and add a new analysis to the analysis list.
        /// Analysis index will be initialized to next index.
        /// </summary>
        /// <param name="parent"> is the analysis list, all analysis must have a parent. </param>
        public Analyse(AnalyseList parent)
        {
            // Uid must be set before Add, because Add keys the list's lookup map by Uid.
            Uid = UniqueUid.UniqueId;
            _method = ModelMethod.ClassificationPlsDa;
            // Add assigns Index and Parent.
            parent.Add(this);
        }

        /// <summary>
        /// For future use when there is a possibility to decide analysis id.
        /// But at the moment the uid is autogenerated when we parse xml file.
        /// </summary>
        public Analyse(string name, string uid, ModelMethod method, string version = null)
        {
            // This constructor does not register the analysis in any list, so Parent stays null
            // until AnalyseList.Add is called.
            Name = name;
            Uid = uid;
            _method = method;
            Version = version;
        }

        /// <summary>
        /// Parse xml node to build an analysis instance.
        /// Don't add it to the parent list this will be taken care of by parser
        /// </summary>
        public Analyse(XmlNode analyseItem)
        {
            Uid = XmlParserHelper.GetAttribute(analyseItem, "id");
            Name = XmlParserHelper.GetAttribute(analyseItem, "name");
            Version = XmlParserHelper.GetAttribute(analyseItem, "version");
            // An unknown method name throws ArgumentException and aborts parsing of this analysis.
            _method = ModelMethod.ValueOf(XmlParserHelper.GetAttribute(analyseItem, "method"));
            var convertToText = XmlParserHelper.GetAttribute(analyseItem, "convertTo");
            // A missing or empty convertTo leaves ConvertTo null. Absorbance is the fallback
            // passed to ParseConvertTo.
            if (!String.IsNullOrEmpty(convertToText))
            {
                ConvertTo = RtWorkflow.ParseConvertTo(convertToText, RtWorkflow.ReferenceConvertTo.Absorbance);
            }

            // Only "variables" and "models" children are read; others are ignored. A second
            // "models" node replaces the parameters from the first.
            foreach (XmlNode node in analyseItem.ChildNodes)
            {
                // The match is case-insensitive, so "Variables" is accepted too.
                if (node.Name.ToLower().Equals("variables", StringComparison.CurrentCultureIgnoreCase))
                {
                    FactorHolder.ParseVariables(node);
                }
                else if (node.Name.ToLower().Equals("models", StringComparison.CurrentCultureIgnoreCase))
                {
                    // ModelParameters stays null when there is no "models" child.
                    ModelParameters = new RtModelParameters(node);
                }
            }
        }

        /// <summary>
        /// Serialize the analysis
        /// </summary>
        public void Save(XmlElement root)
        {
            // The method is written as its enum name so that ValueOf can read it back.
            XmlElement analyse = XmlParserHelper.AddElement(root, "analyse");
            analyse.SetAttribute("name", Name);
            analyse.SetAttribute("id", Uid);
            analyse.SetAttribute("method", _method.ToString());
            if (Version != null)
                analyse.SetAttribute("version", Version);
            if (ConvertTo != null)
                analyse.SetAttribute("convertTo", ConvertTo.ToString());
            FactorHolder.AddVariableDef(analyse, false);
            // ModelParameters must be set, otherwise this throws NullReferenceException.
            ModelParameters.Save(analyse);
        }

        /// <summary>
        /// The unique analysis id
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Get the full model name, e.g. SIMCA Model
        /// </summary>
        public string Name { get; }

        public string Version { get; set; }
        public bool Reuse { get; set; }

        /// <summary>
        /// The model method of the analysis
        /// </summary>
        public ModelMethod Method => _method;

        /// <returns> the model parameters for the analysis </returns>
        public RtModelParameters ModelParameters { get; set; }

        /// <summary>
        /// Get all property factors in this analysis
        /// </summary>
        public PropertyList PropertyFactors { get { return FactorHolder.PropertyFactors; } }

        /// <summary>
        /// Get categorical factors
        /// </summary>
        public CategoryFactor CategoryFactor
        {
            get
            {
                // Returns null when there are no category factors. When there are several, only
                // the first is returned.
                if (FactorHolder.CategoryFactors.Count <= 0)
                    return null;
                return FactorHolder.CategoryFactors.GetFactor(0);
            }
        }

        /// <summary>
        /// Get all category factors in this analysis
        /// </summary>
        public CategoryList CategoryFactors { get { return FactorHolder.CategoryFactors; } }

        /// <summary>
        /// Get factor list based on model type
        /// </summary>
        public IFactorList FactorList
        {
            get
            {
                // Classification uses category factors. Every other type, including sample and
                // clustering, uses property factors.
                if (Method.IsClassification)
                {
                    return CategoryFactors;
                }
                return PropertyFactors;
            }
        }

        /// <summary>
        /// Get parent list of analyses
        /// </summary>
        public AnalyseList Parent { get; internal set; }

        /// <summary>
        /// Get a factor by uid
        /// </summary>
        public virtual Factor GetFactor(string uid)
        {
            // The lookup goes through FactorList, so a property factor uid is not found on a
            // classification analysis.
            return FactorList.GetByUid(uid);
        }

        /// <summary>
        /// Same type-dependent list as GetFactor, matched by name.
        /// </summary>
        public virtual Factor GetFactorByName(string name)
        {
            return FactorList.GetByName(name);
        }

        /// <summary>
        /// Forwards to ModelParameters, which must not be null.
        /// </summary>
        public void ReduceBand(int reduce)
        {
            ModelParameters.ReduceBand(reduce);
        }
    }
}
