/*
 * Holds the real-time model setup of an analysis and moves it to and from XML. The XML is a models
 * element with optional variables, variableIndex and variableNames attributes, holding nested
 * model elements whose modules are sorted into forward, model and reverse lists, with typed
 * parameters inside each module. Reading happens in the XmlNode constructors, which recurse down
 * the same tree that Save writes back out; each type saves its own element under the one its
 * parent created. AssertCompatible and VariableIndexFromBandNames check the variable metadata
 * against incoming band data. ReduceBand thins the index, the names, the count and the band-sized
 * parameters of every model by one shared factor.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime {
    public partial class RtModelParameters {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Top-level models in document order. Model returns the first one, so any caller of Model
        /// needs at least one entry.
        /// </summary>
        private readonly IList<RtModel> _models = new List<RtModel>();

        public RtModelParameters() {
        }

        /// <summary>
        /// Every attribute is optional. A missing one leaves VariableCount at 0 and VariableIndex
        /// or VariableNames null, which Save and the band checks treat as absent.
        /// </summary>
        public RtModelParameters(XmlNode node) {
            string variableCountString = XmlParserHelper.GetAttribute(node, "variables");
            if (variableCountString != null) {
                VariableCount = RtDataFormat.ToNumberInt(variableCountString);
            }

            string variableIndexString = XmlParserHelper.GetAttribute(node, "variableIndex");
            if (variableIndexString != null) {
                string[] variableIndexStringValues = StringHelper.Split(variableIndexString, ",", true);
                VariableIndex = new int[variableIndexStringValues.Length];
                for (int i = 0; i < variableIndexStringValues.Length; i++) {
                    // Each entry goes through the general number parser and is then cast, so a
                    // fractional text such as 3.7 becomes 3 by truncation toward zero.
                    VariableIndex[i] = (int)RtDataFormat.ToNumber(variableIndexStringValues[i]);
                }
            }

            string variableNamesString = XmlParserHelper.GetAttribute(node, "variableNames");
            if (variableNamesString != null) {
                VariableNames = StringHelper.Split(variableNamesString, ",", true);
            }

            // Only model children become RtModel objects; each one reads its own modules and
            // nested models recursively.
            foreach (XmlNode item in XmlParserHelper.GetNodeList(node, "model")) {
                _models.Add(new RtModel(item));
            }
        }

        /// <summary>
        /// Writes one models element under the given analysis element. Attributes are only written
        /// when set, so a zero count or a null array is left out and reloads as the same default.
        /// </summary>
        public void Save(XmlElement analyseElement) {
            XmlElement modelsElement = XmlParserHelper.AddElement(analyseElement, "models");
            if (VariableCount > 0) {
                modelsElement.SetAttribute("variables", VariableCount.ToString());
            }

            if (VariableIndex != null) {
                StringBuilder builder = new StringBuilder();
                // Joins the indices with commas and no spaces, e.g. [3,7,12] becomes 3,7,12, which
                // the constructor's comma split reads back.
                for (int i = 0; i < VariableIndex.Length; i++) {
                    if (i > 0)
                        builder.Append(',');
                    builder.Append(VariableIndex[i]);
                }
                modelsElement.SetAttribute("variableIndex", builder.ToString());
            }

            if (VariableNames != null) {
                modelsElement.SetAttribute("variableNames", string.Join(',', VariableNames));
            }

            foreach (RtModel rtModel in Models) {
                rtModel.Save(modelsElement);
            }
        }

        public virtual void AddModel(RtModel rtModel) {
            _models.Add(rtModel);
        }

        public virtual RtModel Model {
            // Indexing the list throws ArgumentOutOfRangeException when no model has been read or
            // added.
            get { return _models[0]; }
        }

        public virtual IList<RtModel> Models {
            get { return _models; }
        }

        public int[] VariableIndex { get; private set; }

        public string[] VariableNames { get; private set; }

        public int VariableCount { get; private set; }

        /// <summary>
        /// Prefers an index matched from numeric band names against the stored variable names. It
        /// falls back to the stored VariableIndex, possibly null, when there are no names, when the
        /// band names are not all numbers, or when no closest index is found.
        /// </summary>
        public int[] VariableIndexFromBandNames(BandNames bandNames) {
            if (VariableNames != null && bandNames.AllNumbers()) {
                int[] newVariableIndex = bandNames.ClosestVariableIndex(VariableNames);
                if (newVariableIndex != null) {
                    // With no stored index, the closest index always counts as a different one.
                    if (VariableIndex == null || !HasSameIndex(newVariableIndex, VariableIndex)) {
                        Logger.Info("Using closest variable index for this model");
                    }
                    return newVariableIndex;
                }
            }
            return VariableIndex;
        }

        /// <summary>
        /// Element-wise equality: arrays of different length differ, and two empty arrays count as
        /// equal.
        /// </summary>
        private static bool HasSameIndex(int[] index1, int[] index2) {
            if (index1.Length != index2.Length) {
                return false;
            }
            for (int i = 0; i < index1.Length; i++) {
                if (index1[i] != index2[i]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps every reduce-th variable and scales the indices down. Example with reduce 2 and
        /// VariableIndex [0,2,4,6,8,10]: the new length is 6/2 = 3, and the entries are 0/2, 4/2
        /// and 8/2, giving [0,2,4]; VariableCount 6 becomes 3. Integer division drops any
        /// remainder, so a length of 7 also yields 3 entries. VariableIndex must be set before
        /// calling.
        /// </summary>
        public void ReduceBand(int reduce) {
            int[] newVariableIndex = new int[VariableIndex.Length / reduce];
            for (int i = 0; i < newVariableIndex.Length; i++) {
                newVariableIndex[i] = VariableIndex[i * reduce] / reduce;
            }
            VariableIndex = newVariableIndex;
            if (VariableNames != null) {
                string[] newVariableNames = new string[newVariableIndex.Length];
                for (int i = 0; i < newVariableIndex.Length; i++) {
                    // Names are sampled at the same positions as the index, so the two arrays stay
                    // aligned.
                    newVariableNames[i] = VariableNames[i * reduce];
                }
                VariableNames = newVariableNames;
            }
            // Each model passes the factor down to its module lists, which pass it to every
            // parameter.
            foreach (RtModel rtModel in _models) {
                rtModel.ReduceBand(reduce);
            }
            VariableCount /= reduce;
        }

        /// <summary>
        /// Passes silently when there is no band count, no stored variable count, or the counts
        /// match. On a count mismatch it accepts only data whose numeric range overlaps the model
        /// range, taking the first and last names and band values as the range ends; anything else
        /// throws.
        /// </summary>
        public void AssertCompatible(Analyse analyse, BandCount bandCount, BandNames bandNames) {
            if (bandCount != null) {
                if (VariableCount > 0 && VariableCount != bandCount.Value) {
                    if (VariableNames != null && IsVariableNamesNumbers() && bandNames.AllNumbers()) {
                        float variableLowerNumber = RtDataFormat.ToNumberFloat(VariableNames[0]);
                        float variableHigherNumber = RtDataFormat.ToNumberFloat(VariableNames[VariableNames.Length - 1]);
                        float numberOrBandLowerNumber = bandNames.GetNumberOrBand(0);
                        float numberOrBandHigherNumber = bandNames.GetNumberOrBand(bandNames.Count - 1);
                        // Example: model names 400 to 1000 with bands 1100 to 1700 give 1000 <
                        // 1100 and throw, while bands 900 to 1700 overlap and pass even though the
                        // counts differ.
                        if (variableLowerNumber > numberOrBandHigherNumber || variableHigherNumber < numberOrBandLowerNumber) {
                            throw new Exception($"Data wavelengths ({RtDataFormat.ToString(numberOrBandLowerNumber, 6)}-{RtDataFormat.ToString(numberOrBandHigherNumber, 6)}) is outside the model wavelengths " +
                                                $"({RtDataFormat.ToString(variableLowerNumber, 6)}-{RtDataFormat.ToString(variableHigherNumber, 6)}) in model ({analyse.Name})");
                        }        
                    }
                    else {
                       // Reached when the counts differ and no numeric wavelength comparison is
                       // possible.
                       throw new Exception($"Number of bands ({bandCount.Value}) is not compatible to number of variables ({VariableCount}) in model ({analyse.Name})");
                    }
                }
            }
        }
        
        /// <summary>
        /// Requires VariableNames to be non-null; an empty array counts as all numbers.
        /// </summary>
        public bool IsVariableNamesNumbers() {
            foreach (string variableName in VariableNames) {
                if (!RtDataFormat.IsNumber(variableName)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ordered list of module setups with lookup by name; RtModel keeps one of these for each
        /// module type.
        /// </summary>
        public class RtModuleSetupList : IEnumerable<RtModuleSetup> {
            private readonly IList<RtModuleSetup> _list = new List<RtModuleSetup>();

            public virtual void Save(XmlElement modelElement, string type) {
                foreach (RtModuleSetup rtModule in _list) {
                    rtModule.Save(modelElement, type);
                }
            }

            public virtual void Add(RtModuleSetup rtModule) {
                _list.Add(rtModule);
            }

            public virtual bool HasModule(String name) {
                return (GetModuleNoThrow(name) != null);
            }

            public virtual RtModuleSetup GetModule(String name) {
                RtModuleSetup module = GetModuleNoThrow(name);
                if (module != null) {
                    return module;
                }
                throw new Exception("No such module: " + name);
            }

            /// <summary>
            /// Returns the first setup whose name matches under a current-culture, case-insensitive
            /// comparison, or null. HasModule and GetModule both go through here, so duplicate
            /// names resolve to the earliest added.
            /// </summary>
            internal virtual RtModuleSetup GetModuleNoThrow(String name) {
                foreach (RtModuleSetup rtModule in _list) {
                    if (rtModule.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)) {
                        return rtModule;
                    }
                }
                return null;
            }

            public virtual IEnumerator<RtModuleSetup> GetEnumerator() {
                return _list.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }

            public void ReduceBand(int reduce) {
                foreach (RtModuleSetup rtModuleSetup in _list) {
                    rtModuleSetup.ReduceBand(reduce);
                }
            }
        }

        public class RtModel {
            private readonly string _name;
            /// <summary>
            /// Three lists matching the module type attribute values forward, model and reverse.
            /// Save writes them in that order, and the XML constructor sorts modules back into
            /// them.
            /// </summary>
            private readonly RtModuleSetupList _forward = new RtModuleSetupList();
            private readonly RtModuleSetupList _modules = new RtModuleSetupList();
            private readonly RtModuleSetupList _reverse = new RtModuleSetupList();
            /// <summary>
            /// Nested models, read and saved recursively under the same element name, model.
            /// </summary>
            private readonly IList<RtModel> _models = new List<RtModel>();

            public RtModel(string name) {
                _name = name;
            }

            public RtModel(XmlNode node) {
                _name = XmlParserHelper.GetAttribute(node, "name");
                foreach (XmlNode moduleNode in XmlParserHelper.GetNodeList(node, "module")) {
                    string modelType = XmlParserHelper.GetAttribute(moduleNode, "type");
                    // Modules with any other type value, or with none, are skipped without error.
                    switch (modelType) {
                    case "forward":
                        _forward.Add(new RtModuleSetup(moduleNode));
                        break;
                    case "model":
                        _modules.Add(new RtModuleSetup(moduleNode));
                        break;
                    case "reverse":
                        _reverse.Add(new RtModuleSetup(moduleNode));
                        break;
                    }
                }
                foreach (XmlNode modelNode in XmlParserHelper.GetNodeList(node, "model")) {
                    _models.Add(new RtModel(modelNode));
                }
            }

            public virtual void Add(RtModel rtModel) {
                _models.Add(rtModel);
            }

            public virtual void Save(XmlElement modelsElement) {
                XmlElement modelElement = XmlParserHelper.AddElement(modelsElement, "model");
                modelElement.SetAttribute("name", _name);
                _forward.Save(modelElement, "forward");
                _modules.Save(modelElement, "model");
                _reverse.Save(modelElement, "reverse");
                foreach (RtModel rtModel in _models) {
                    rtModel.Save(modelElement);
                }
            }

            public virtual RtModuleSetupList Forward {
                get { return _forward; }
            }

            public virtual RtModuleSetupList Reverse {
                get { return _reverse; }
            }

            public virtual RtModuleSetupList Modules {
                get { return _modules; }
            }

            /// <summary>
            /// Searches only the model-type list, not the forward or reverse lists.
            /// </summary>
            public virtual RtModuleSetup GetModule(String name) {
                return _modules.GetModule(name);
            }

            public virtual IList<RtModel> Models {
                get { return _models; }
            }

            public virtual String Name {
                get { return _name; }
            }

            public override string ToString() {
                return _name;
            }

            public void ReduceBand(int reduce) {
                _forward.ReduceBand(reduce);
                _modules.ReduceBand(reduce);
            }
        }

        /// <summary>
        /// A named module with an ordered parameter list. The typed getters locate a parameter by
        /// name and cast it to the expected parameter class.
        /// </summary>
        public class RtModuleSetup {
            private readonly string _name;
            private readonly List<RtParameter> _parameters = new List<RtParameter>();

            public RtModuleSetup(string name) {
                _name = name;
            }

            public RtModuleSetup(params RtParameter[] rtParameters) {
                // Setups built from parameters alone get an empty name.
                _name = "";
                _parameters.AddRange(rtParameters);
            }

            public RtModuleSetup(XmlNode node) {
                _name = XmlParserHelper.GetAttribute(node, "name");
                foreach (XmlNode item in XmlParserHelper.GetNodeList(node, "parameter")) {
                    _parameters.Add(CreateParameter(item));
                }
            }

            // Create a RtParameter object from the XmlNode
            // containing the parameter element.
            private static RtParameter CreateParameter(XmlNode item) {
                // The type attribute selects the parameter class and must be one of the five
                // values that the Type properties write; anything else throws.
                string type = XmlParserHelper.GetAttribute(item, "type");
                switch (type) {
                case "value":
                    return new RtParameterScalar(item);
                case "vector":
                    return new RtParameterVector(item);
                case "matrix":
                    return new RtParameterMatrix(item);
                case "string":
                    return new RtParameterString(item);
                case "sarray":
                    return new RtParameterStringArray(item);
                default:
                    throw new Exception("No such type " + type);
                }
            }

            public void Add(RtParameter parameter) {
                _parameters.Add(parameter);
            }

            public void Save(XmlElement modelElement, string type) {
                XmlElement moduleElement = XmlParserHelper.AddElement(modelElement, "module");
                moduleElement.SetAttribute("name", _name);
                moduleElement.SetAttribute("type", type);
                foreach (RtParameter rtParameter in _parameters) {
                    rtParameter.Save(moduleElement);
                }
            }

            /// <summary>
            /// A missing parameter yields the default. A parameter that exists with another type
            /// makes the cast throw InvalidCastException.
            /// </summary>
            public double GetScalar(string name, double defaultValue = 0) {
                if (HasParameter(name)) {
                    return ((RtParameterScalar)GetParameter(name)).Scalar;
                }
                return defaultValue;
            }

            /// <summary>
            /// Unlike GetScalar there is no default: the parameter must exist and be a scalar,
            /// otherwise GetParameter or the cast throws.
            /// </summary>
            public void SetScalar(string name, double value) {
                ((RtParameterScalar)GetParameter(name)).Scalar = value;
            }

            public float GetScalarFloat(string name, float defaultValue = 0) {
                return (float)GetScalar(name, defaultValue);
            }

            public int GetScalarInt(string name, int defaultValue = 0) {
                // The cast truncates toward zero, so a stored 2.9 returns 2 and -2.9 returns -2.
                return (int)GetScalar(name, defaultValue);
            }

            public bool GetBool(string name, bool defaultValue = false) {
                // The default is mapped to 1 or 0 so it gives back the same bool after the
                // comparison. Any stored value above zero is true, e.g. 0.5 is true and -1 is
                // false.
                return GetScalar(name, defaultValue ? 1 : 0) > 0;
            }

            public double[] GetVector(string name) {
                return ((RtParameterVector)GetParameter(name)).Vector;
            }

            public int[] GetVectorInt(string name) {
                // Converts to float first, then truncates each element toward zero.
                float[] floatArray = GetVectorFloat(name);
                int[] intArray = new int[floatArray.Length];
                for (int i = 0; i < floatArray.Length; ++i) {
                    intArray[i] = (int)floatArray[i];
                }
                return intArray;
            }

            public float[] GetVectorFloat(string name, float[] defaultValue) {
                return HasParameter(name) ? GetVectorFloat(name) : defaultValue;
            }

            public float[] GetVectorFloat(string name) {
                double[] doubleArray = ((RtParameterVector)GetParameter(name)).Vector;
                float[] floatArray = new float[doubleArray.Length];
                for (int i = 0; i < doubleArray.Length; ++i) {
                    floatArray[i] = (float)doubleArray[i];
                }
                return floatArray;
            }

            public double GetVector(string name, int index) {
                return ((RtParameterVector)GetParameter(name)).Vector[index];
            }

            /// <summary>
            /// Accepts either a string array parameter or a plain string parameter holding
            /// comma-separated values, which is split into a list.
            /// </summary>
            public List<string> GetStringArray(string name) {
                RtParameter param = GetParameter(name);
                if (param is RtParameterStringArray) {
                    return ((RtParameterStringArray)param).List;
                }
                return StringHelper.Split(((RtParameterString)param).Value, ",", true).ToList();
            }

            public string GetString(string name) {
                return ((RtParameterString)GetParameter(name)).Value;
            }

            public string GetString(string name, string defaultValue) {
                return HasParameter(name) ? GetString(name) : defaultValue;
            }

            public FloatMatrix GetMatrix(string name) {
                return ((RtParameterMatrix)GetParameter(name)).Matrix;
            }

            public bool HasParameter(string name) {
                foreach (RtParameter param in _parameters) {
                    if (StringHelper.EqualsIgnoreCase(param.Name, name)) {
                        return true;
                    }
                }
                return false;
            }

            public RtParameter GetParameter(string name) {
                // Returns the first case-insensitive name match and throws when there is none, so
                // a caller that tolerates absence checks HasParameter first.
                foreach (RtParameter parameter in _parameters.Where(parameter => StringHelper.EqualsIgnoreCase(parameter.Name, name))) {
                    return parameter;
                }
                throw new Exception("No such parameter: " + name);
            }

            public string Name {
                get { return _name; }
            }

            public override String ToString() {
                return _name;
            }

            /// <summary>
            /// Passes its own module name so each parameter can decide whether it is band-sized in
            /// this module.
            /// </summary>
            public void ReduceBand(int reduce) {
                foreach (RtParameter rtParameter in _parameters) {
                    rtParameter.ReduceBand(Name, reduce);
                }
            }
        }

        /// <summary>
        /// Base for typed parameters. Save writes the shared name and type attributes, then
        /// SaveLocal writes the value in the subclass format; ReduceBand does nothing unless
        /// overridden.
        /// </summary>
        public abstract class RtParameter {
            private readonly string _name;

            protected RtParameter(string name) {
                _name = name;
            }

            public virtual void Save(XmlElement moduleElement) {
                XmlElement parameterElement = XmlParserHelper.AddElement(moduleElement, "parameter");
                parameterElement.SetAttribute("name", _name);
                parameterElement.SetAttribute("type", Type);
                SaveLocal(parameterElement);
            }

            internal abstract void SaveLocal(XmlElement element);

            public virtual String Name {
                get { return _name; }
            }

            public override String ToString() {
                return _name;
            }

            internal abstract string Type { get; }

            public virtual void ReduceBand(string module, int reduce) {
            }
        }

        public class RtParameterScalar : RtParameter {
            public RtParameterScalar(double value, string name) : base(name) {
                Scalar = value;
            }

            public RtParameterScalar(XmlNode node) : base(XmlParserHelper.GetAttribute(node, "name")) {
                Scalar = RtDataFormat.ToNumber(node.InnerText);
            }

            internal override void SaveLocal(XmlElement element) {
                // Written at float precision with the invariant culture, so the decimal separator
                // does not depend on the locale.
                element.InnerText = Convert.ToString((float)Scalar, System.Globalization.CultureInfo.InvariantCulture);
            }

            public double Scalar { get; set; }

            internal override string Type {
                get { return "value"; }
            }
        }

        public class RtParameterVector : RtParameter {
            public RtParameterVector(String name, double[] vector) : base(name) {
                Vector = vector;
            }

            public RtParameterVector(XmlNode node) : base(XmlParserHelper.GetAttribute(node, "name")) {
                // An empty element reads as an empty array rather than as one unparseable entry.
                // SaveLocal writes an empty string for a null or empty vector, which reads back
                // here.
                if (node.InnerText.Length == 0) {
                    Vector = new double[0];
                    return;
                }
                string[] strValueArray = node.InnerText.Split(',');
                Vector = new double[strValueArray.Length];
                for (int i = 0; i < strValueArray.Length; ++i) {
                    Vector[i] = RtDataFormat.ToNumber(strValueArray[i]);
                }
            }

            public double[] Vector { get; private set; }

            internal override void SaveLocal(XmlElement element) {
                StringBuilder builder = new StringBuilder();
                if (Vector != null) {
                    foreach (double d in Vector) {
                        if (builder.Length > 0) {
                            builder.Append(",");
                        }
                        builder.Append(Convert.ToString((float)d, System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                element.InnerText = builder.ToString();
            }

            internal override string Type {
                get { return "vector"; }
            }

            public override void ReduceBand(string module, int reduce) {
                // Only the parameter named vector in the module named Center is thinned, using
                // case-sensitive comparison. It keeps elements 0, reduce, 2*reduce and so on, e.g.
                // 7 values with reduce 3 become 2 values taken from positions 0 and 3.
                if (module.Equals("Center") && Name.Equals("vector")) {
                    double[] newVector = new double[Vector.Length / reduce];
                    for (int i = 0; i < newVector.Length; i++) {
                        newVector[i] = Vector[i * reduce];
                    }
                    Vector = newVector;
                }
            }
        }

        public class RtParameterString : RtParameter {
            public RtParameterString(string value, string name) : base(name) {
                Value = value;
            }

            public RtParameterString(XmlNode node) : base(XmlParserHelper.GetAttribute(node, "name")) {
                Value = node.InnerText;
            }

            internal override void SaveLocal(XmlElement element) {
                element.InnerText = Value;
            }

            public string Value { get; }

            internal override string Type {
                get { return "string"; }
            }
        }

        /// <summary>
        /// Values are stored as separate value child elements rather than one comma-joined string,
        /// so an entry may contain commas.
        /// </summary>
        public class RtParameterStringArray : RtParameter {
            public List<string> List { get; } = new List<string>();

            public RtParameterStringArray(XmlNode node) : base(XmlParserHelper.GetAttribute(node, "name")) {
                foreach (XmlNode valueNode in XmlParserHelper.GetNodeList(node, "value")) {
                    List.Add(valueNode.InnerText);
                }
            }

            internal override void SaveLocal(XmlElement element) {
                foreach (string s in List) {
                    XmlParserHelper.AddElement(element, "value", s);
                }
            }

            internal override string Type {
                get { return "sarray"; }
            }
        }

        public partial class RtParameterMatrix : RtParameter {
            /// <summary>
            /// Reads the format SaveLocal writes. The text is split on brackets and commas,
            /// positions 1 and 2 of the split give rows and columns, and each token from position 3
            /// on fills the matrix row by row. Example for [2,3]1,2,3,4,5,6: the fifth value has
            /// running index 4, so its row is 4/3 = 1 and its column is 4%3 = 1. An empty string
            /// returns null.
            /// </summary>
            public static float[][] ParseFloatArray(string strValue) {
                if (strValue.Length > 0) {
                    string[] strValueArray = StringHelper.Split(strValue, "[\\[\\],]", true);
                    // Format "[rows,columns]with,comma,separated,values"
                    int rows = (int)double.Parse(strValueArray[1], System.Globalization.CultureInfo.InvariantCulture);
                    int cols = (int)double.Parse(strValueArray[2], System.Globalization.CultureInfo.InvariantCulture);
                    float[][] returnFloatArray = RectangularArrays.ReturnRectangularFloatArray(rows, cols);
                    int index = 0;
                    for (int i = 3; i < strValueArray.Length; i++) {
                        int rowIndex = index / cols;
                        int colIndex = index % cols;
                        returnFloatArray[rowIndex][colIndex] = float.Parse(strValueArray[i], System.Globalization.CultureInfo.InvariantCulture);
                        index++;
                    }
                    return returnFloatArray;
                }
                return null;
            }

            public FloatMatrix Matrix { get; private set; }

            /// <summary>
            /// The first flag turns true after the first value is written, so commas separate
            /// values but none follows the closing bracket, e.g. a 2 by 2 matrix gives
            /// [2,2]1,2,3,4. A null matrix writes an empty string.
            /// </summary>
            internal override void SaveLocal(XmlElement element) {
                StringBuilder builder = new StringBuilder();
                if (Matrix != null) {
                    // Format "[rows,columns]with,comma,separated,values"
                    builder.Append("[");
                    builder.Append(Matrix.Rows);
                    builder.Append(",");
                    builder.Append(Matrix.Columns);
                    builder.Append("]");
                    bool first = false;
                    for (int row = 0; row < Matrix.Rows; row++) {
                        for (int col = 0; col < Matrix.Columns; col++) {
                            if (first) {
                                builder.Append(",");
                            }
                            builder.Append(Convert.ToString(Matrix.Get(row, col), System.Globalization.CultureInfo.InvariantCulture));
                            first = true;
                        }
                    }
                }
                element.InnerText = builder.ToString();
            }

            internal override string Type {
                get { return "matrix"; }
            }

            public override void ReduceBand(string module, int reduce) {
                // Only a matrix named bprim is reduced, in any module. The rows stay, and columns
                // 0, reduce, 2*reduce and so on are kept, e.g. 10 columns with reduce 3 become 3
                // columns taken from 0, 3 and 6.
                if (Name.Equals("bprim")) {
                    FloatMatrix newMatrix = new FloatMatrix(Matrix.Rows, Matrix.Columns / reduce);
                    for (int col = 0; col < newMatrix.Columns; col++) {
                        for (int row = 0; row < newMatrix.Rows; row++) {
                            newMatrix.Put(row, col, Matrix.Get(row, col * reduce));
                        }
                    }
                    Matrix = newMatrix;
                }
            }
        }
    }
}
