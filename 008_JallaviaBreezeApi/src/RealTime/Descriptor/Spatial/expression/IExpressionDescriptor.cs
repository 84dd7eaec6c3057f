/*
 * Interface for expression descriptors that exposes their variables and sets a named variable's
 * number from text.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Polynomial;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;

public interface IExpressionDescriptor
{
    List<RtPolyNode> GetVariables();

    /// <summary>
    /// Every variable with a matching name is set, not just the first one. The text is parsed with
    /// RtDataFormat.ToNumberFloat, and the method throws if no variable matches.
    /// </summary>
    public void SetVariable(string variable, string value)
    {
        bool found = false;
        foreach (var node in GetVariables())
        {
            if (node.Variable.Equals(variable))
            {
                node.Num = RtDataFormat.ToNumberFloat(value);
                found = true;
            }
        }

        if (!found)
        {
            throw new Exception("Cannot find variable " + variable);
        }
    }
}
