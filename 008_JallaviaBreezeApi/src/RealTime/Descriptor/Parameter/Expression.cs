/*
 * Holds a band-math expression string for a parameter, parses it into an RtPolyNode tree and maps
 * each variable in that tree to a band index. PrepareVariables must run before Root and BandList
 * hold anything. It resolves each variable through BandNames, a 'B' band number, a 'W' wavelength
 * or a range such as B2:B5, then hands the node to the PrepareVariable hook. Optimize later
 * rewrites the recorded band indices, and Save writes either the parser's string form or the raw
 * text. Subclasses supply Inside and may override IdArray and PrepareVariable.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Polynomial;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

public abstract class Expression<T>
{
    /// <summary>
    /// Each instance owns its parser; Clone gives the copy a new one so the two never share parse
    /// state.
    /// </summary>
    protected internal RtPolynomialParser Parser = new RtPolynomialParser();

    /// <summary>
    /// Holds one entry per resolved band variable found by PrepareVariables, plus one per band node
    /// created when a range is expanded; Optimize rewrites these indices in place.
    /// </summary>
    protected internal List<BandNode> BandList = new List<BandNode>();

    protected Expression()
    {
    }

    /// <summary>
    /// Only the text is stored here; nothing is parsed until PrepareVariables runs.
    /// </summary>
    protected Expression(XmlNode node)
    {
        Set(node.InnerText);
    }

    /// <summary>
    /// The returned array is passed to the parser together with the expression; the base returns
    /// null, and subclasses override it to supply their own nodes.
    /// </summary>
    protected internal virtual RtPolyNode[] IdArray()
    {
        return null;
    }

    public virtual XmlElement Save(XmlElement paramElement)
    {
        XmlElement xmlElement = XmlParserHelper.AddElement(paramElement, "expression");
        // Once Root is set, the parser's string form is written instead of the text as entered;
        // before any parse the raw expression text is saved.
        XmlParserHelper.AddCdata(xmlElement, (Root != null) ? Parser.ToString() : GetExpression);
        return xmlElement;
    }

    public void Set(string exp)
    {
        GetExpression = exp;
    }

    public virtual void PrepareVariables(int cameraId, Entry.Tree.FunctionTree.FunctionTreeNode node, BandNames bandNames, List<int> usedBandList, bool supportEmpty = false)
    {
        string paramName = ((node != null) ? (node.AliasOrNodeString + " parameter: ") : string.Empty);
        try
        {
            // With supportEmpty set, an empty expression leaves Root and BandList as they were;
            // without it the empty text still goes to the parser.
            if (System.String.IsNullOrEmpty(GetExpression) & supportEmpty)
            {
                return;
            }
            Root = Parser.Parse(GetExpression, IdArray());
            // BandList is cleared only after a successful parse, so a parse error keeps the
            // previous entries.
            BandList.Clear();
            foreach (RtPolyNode item in Parser.IdList)
            {
                string text = item.Variable;
                // An exact band name match is tried before the B and W forms, so a band whose name
                // looks like 'B2' resolves through BandNames first.
                int indexByName = bandNames?.GetIndexByName(text, throwException: false) ?? (-1);
                if (indexByName >= 0)
                {
                    BandList.Add(new BandNode(indexByName, item));
                    usedBandList.Add(indexByName);
                }
                else if (text.Length > 1)
                {
                    // Variables of one character, or ones not starting with B or W, stay
                    // unresolved and go straight to PrepareVariable.
                    if (text[0] == 'B' || text[0] == 'W')
                    {
                        string text2 = text.Substring(1);
                        if (RtDataFormat.IsNumber(text2))
                        {
                            // Example: 'B3' gives text2 '3' and band index 2, while 'W650' gives
                            // the index of the closest wavelength.
                            int num = ResolveBandIndex(bandNames, text, text2);
                            BandList.Add(new BandNode(num, item));
                            usedBandList.Add(num);
                        }
                        else if (text2.Contains(':'))
                        {
                            // Example 'B2:B5': array is ['B2','B5'] and array2 is ['2','B5'], and
                            // the end part drops its prefix, so the range runs from index 1 to 4.
                            // Each side's own prefix decides between number and wavelength lookup.
                            string[] array = text.Split(':');
                            string[] array2 = text2.Split(':');
                            int num2 = ResolveBandIndex(bandNames, array[0], array2[0]);
                            int num3 = ResolveBandIndex(bandNames, array[1], array2[1].Substring(1));
                            // Reversed ranges throw; equal ends give a range of one band.
                            if (num3 < num2)
                            {
                                throw new RtPolynomialException($"Invalid band range: {array[0]}:{array[1]}");
                            }
                            List<int> list = new List<int>();
                            for (int i = num2; i <= num3; i++)
                            {
                                list.Add(i);
                            }
                            usedBandList.AddRange(list);
                            // The range bands are added to BandList inside the expansion, not
                            // here.
                            ExpandWaveLenghtRange(item, list);
                        }
                    }
                }
                // Runs for every variable, whether or not it resolved to a band.
                PrepareVariable(node, item);
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // The framework's parameter suffix is cut from the message, and the node alias is put
            // in front, giving '<alias> parameter: <message>'.
            string message = ex.Message;
            int num4 = message.IndexOf(" (Parameter '", StringComparison.Ordinal);
            if (num4 > 0)
            {
                message = message.Substring(0, num4);
            }
            throw new Exception(paramName + message, ex);
        }
        catch (RtPolynomialException ex2)
        {
            throw new Exception(paramName + ex2.Message, ex2);
        }
    }

    /// <summary>
    /// Rewrites a range variable node in place into an operation node. Its left side becomes the
    /// chain of range bands, and its right side becomes a number node holding the band count; for
    /// [1,2,3] the right side is 3.
    /// </summary>
    private void ExpandWaveLenghtRange(RtPolyNode idNode, List<int> bandsToAverage)
    {
        idNode.Type = 19;
        idNode.Left = RecCreateSummaryEndNode(bandsToAverage);
        idNode.Right = new RtPolyNode(RtPolynomialInterfaceFields.Num, (float)bandsToAverage.Count);
    }

    /// <summary>
    /// Builds a right-nested chain of new band nodes and records each one in BandList along the
    /// way. For [1,2,3] it returns B1 joined to (B2 joined to B3). It expects at least one index;
    /// an empty list makes the first lookup throw.
    /// </summary>
    private RtPolyNode RecCreateSummaryEndNode(List<int> bandIndicies)
    {
        RtPolyNode rtPolyNode = new RtPolyNode("B" + bandIndicies[0], float.NaN);
        BandList.Add(new BandNode(bandIndicies[0], rtPolyNode));
        if (bandIndicies.Count == 1)
        {
            return rtPolyNode;
        }
        return new RtPolyNode(rtPolyNode, 43, RecCreateSummaryEndNode(bandIndicies.GetRange(1, bandIndicies.Count - 1)));
    }

    /// <summary>
    /// Returns a zero-based band index. With a 'B' prefix the number is one-based and is checked
    /// against the band count when one is known: 'B1' gives 0 and 'B0' throws. Other prefixes use
    /// the nearest wavelength lookup, or give 0 when there are no band names.
    /// </summary>
    private static int ResolveBandIndex(BandNames bandNames, string variable, string bandStr)
    {
        if (variable[0] == 'B')
        {
            int num = RtDataFormat.ToNumberInt(bandStr);
            if (num < 1)
            {
                string text = ((bandNames != null && bandNames.Count > 0) ? $" Valid band numbers are 1–{bandNames.Count}." : " Band numbers must be 1 or greater.");
                throw new RtPolynomialException("Band '" + variable + "' is out of range." + text);
            }
            if (bandNames != null && bandNames.Count > 0 && num > bandNames.Count)
            {
                throw new RtPolynomialException($"Band '{variable}' is out of range. Valid band numbers are 1–{bandNames.Count}.");
            }
            return num - 1;
        }
        if (bandNames != null)
        {
            return bandNames.ClosestIndexOfThrowOutsideTolerance(bandStr);
        }
        return 0;
    }

    /// <summary>
    /// Moves each band variable to its position among the bands the optimizer kept.
    /// </summary>
    public void Optimize(int[] optimizedIncIdxArray)
    {
        for (int i = 0; i < BandList.Count; i++)
        {
            // Records are immutable, so each entry is replaced with a copy that holds the new
            // index and the same node. Call this only after PrepareVariables has filled BandList.
            BandList[i] = BandList[i] with { Band = RtModelModuleHolder.IndexOf(optimizedIncIdxArray, BandList[i].Band) };
        }
    }

    /// <summary>
    /// Hook called once per variable node; the base does nothing.
    /// </summary>
    protected internal virtual void PrepareVariable(Entry.Tree.FunctionTree.FunctionTreeNode node, RtPolyNode idNode)
    {
    }

    public string GetExpression
    {
        get;
        private set;
    }

    public RtPolyNode Root
    {
        get;
        private set;
    }

    public virtual Expression<T> Clone(FunctionParameter parameter)
    {
        // The shallow copy shares Root with the original. Only the parser and the BandList list
        // object are new, and the new list still holds the same BandNode records.
        Expression<T> obj = (Expression<T>)MemberwiseClone();
        obj.Parser = new RtPolynomialParser();
        if (Root != null)
        {
            obj.Parser.Parse(GetExpression, obj.IdArray());
        }
        obj.BandList = new List<BandNode>(BandList);
        return obj;
    }

    protected internal record BandNode(int Band, RtPolyNode Node);

    public abstract bool Inside(T mf, int i);
}
