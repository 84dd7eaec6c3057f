/*
 * Text parameter named transformations that turns a comma-separated list of transformation entries
 * into real-time preprocessing modules. Modules walks the Transformation values in declaration
 * order and takes, for each, the first entry starting with its name. It strips the name and hands
 * the rest to CreateModule, which parses key=value properties and builds the matching module. The
 * module order therefore follows the enum, not the order in the text.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class TransformationParameter : TextParameter
    {
        /// <summary>
        /// Implemented by descriptors that expose the modules built from their transformations
        /// parameter for a given block count.
        /// </summary>
        public interface ITransformationParameter
        {
            IList<IRtModule> Modules(int blocks);
        }

        /// <summary>
        /// Do not change order as it can destroy other settings
        /// </summary>
        public enum Transformation
        {
            UvScale, Center, Logarithm, SNV, Derivative, SavitzkyGolay, ContinuumRemoval
        }

        public TransformationParameter() : base("transformations", "")
        {

        }

        public List<IRtModule> Modules(int blocks = 1)
        {
            // An empty value splits into one empty entry that matches no name, so the result is an
            // empty list.
            var split = ValueStr.Split(",");
            var list = new List<IRtModule>();
            foreach (Transformation type in Enum.GetValues(typeof(Transformation)))
            {
                var value = GetValue(split, type);
                if (value != null)
                {
                    // Example: the entry Derivative(type=1) leaves (type=1) for CreateModule.
                    var valueWithoutCommand = value[type.ToString().Length..];
                    list.Add(CreateModule(type, valueWithoutCommand, blocks));
                }
            }
            return list;
        }

        private static IRtModule CreateModule(Transformation transformation, string property, int blocks)
        {
            var propertyObj = new MetaDictionary();
            if (property != null && property.Length > 0)
            {
                // Drops the first and last characters, then splits on ; and each part on =, so
                // (type=1) yields key type with value 1. A part without = throws on values[1].
                var props = property.AsSpan(1, property.Length - 1 - 1).ToString().Split(";");
                foreach (var prop in props)
                {
                    var values = prop.Split("=");
                    propertyObj.Add(values[0], values[1]);
                }
            }

            switch (transformation)
            {
                // An entry naming UvScale or Center makes Modules throw.
                case Transformation.UvScale:
                case Transformation.Center:
                    throw new Exception($"Transformation {transformation} not applicable");
                case Transformation.Logarithm:
                    return new LogarithmRtModule();
                case Transformation.SNV:
                    return new SnvRtModule();
                case Transformation.Derivative:
                    // Missing properties fall back to the defaults given here, such as version 1
                    // for SavitzkyGolay; blocks is passed on to the modules that take it.
                    return new DerivateRtModule(propertyObj.GetNumberInt("type", 0), blocks);
                case Transformation.SavitzkyGolay:
                    return new SavitzkyGolayRtModule(propertyObj.GetNumberInt("leftpoints", 0), propertyObj.GetNumberInt("rightpoints", 0), propertyObj.GetNumberInt("polynomialorder", 0), propertyObj.GetNumberInt("derivativeorder", 0), propertyObj.GetNumberInt("version", 1), blocks);
                case Transformation.ContinuumRemoval:
                    return new ContinuumRemovalRtModule(propertyObj.GetNumberInt("leftoffset", 0), propertyObj.GetNumberInt("rightoffset", 0));
                default:
                    throw new Exception($"No such transformation {transformation}");
            }
        }

        private static string GetValue(string[] split, Transformation transformation)
        {
            foreach (var s in split)
            {
                // This is a prefix match on untrimmed entries, and the first matching entry wins,
                // so a later duplicate is ignored.
                if (s.StartsWith(transformation.ToString()))
                {
                    return s;
                }
            }
            return null;
        }
    }
}
