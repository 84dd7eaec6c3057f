/*
 * Holds a workflow's analyses in insertion order, plus a dictionary keyed by Uid for direct
 * lookup. Add is the only place that fills both collections and sets each analysis's Index and
 * Parent. SyncCategoryFactors aligns the class lists of related category factors across analyses.
 * SaveCategories writes the category factors of classification analyses only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.Entry.Analyses
{
    /// <summary>
    /// A list of analyses
    /// </summary>
    public class AnalyseList : IEnumerable<Analyse>
    {
        public readonly RtWorkflow? Workflow;
        /// <summary>
        /// Create an empty list of analyses
        /// </summary>
        public AnalyseList(RtWorkflow? workflow = null)
        {
            // Null when the list is created without a workflow, which is the default.
            this.Workflow = workflow;
            _hashMap = new Dictionary<string, Analyse>();
            List = new List<Analyse>();
        }

        public IEnumerator<Analyse> GetEnumerator()
        {
            return List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return List.GetEnumerator();
        }

        /// <summary>
        /// Same lookup as ById, but a missing id raises an exception instead of returning null.
        /// </summary>
        public Analyse ByIdOrThrowIfNotExist(string analyseId)
        {
            var analyse = ById(analyseId);
            if (analyse != null) return analyse;
            throw new Exception("Cannot find analyse with id: " + analyseId);
        }

        /// <summary>
        /// Scans the list in order and compares Uid case-sensitively, returning the first match;
        /// Get gives the same answer through the dictionary.
        /// </summary>
        public Analyse? ById(string analyseId)
        {
            foreach (var analyse in this)
            {
                if (analyse.Uid.Equals(analyseId))
                    return analyse;
            }
            return null;
        }

        public List<Analyse> List { get; }
        public int Count { get { return List.Count; } }
        
        private readonly Dictionary<string, Analyse> _hashMap;

        public void Add(Analyse analyse, int index = -1)
        {
            // Index is the count before insertion, so it matches the list position only when
            // appending.
            analyse.Index = List.Count;
            analyse.Parent = this;
            if (index < 0)
            {
                List.Add(analyse);
            }
            else
            {
                List.Insert(index, analyse);
            }

            // Removing first lets a repeated Uid replace the dictionary entry, since
            // Dictionary.Add throws on an existing key; the list still keeps both entries.
            _hashMap.Remove(analyse.Uid);
            _hashMap.Add(analyse.Uid, analyse);
        }

        public Analyse? Get(string uid)
        {
            _hashMap.TryGetValue(uid, out var retval);
            return retval;
        }

        /// <summary>
        /// Groups category factors by OrigUidOrUid, from every analysis and from extraFactors. In
        /// each group with two or more factors, every factor receives excluded clones of the leaf
        /// classes it lacks. Clones are numbered upward from the largest MaxSize() in the group.
        /// </summary>
        public void SyncCategoryFactors(List<CategoryFactor> extraFactors)
        {
            var catFactorsMap = new Dictionary<string, List<CategoryFactor>>();
            foreach (var analyse in _hashMap.Values)
            {
                var categoryFactor = analyse.CategoryFactor;
                if (categoryFactor != null)
                {
                    // Drops classes added by an earlier sync first, so repeated calls do not pile
                    // up clones.
                    categoryFactor.Classes.RemoveAll(c => c.IsAdded());
                    catFactorsMap.TryGetValue(categoryFactor.OrigUidOrUid, out var analyses);
                    if (analyses == null)
                        catFactorsMap.Add(categoryFactor.OrigUidOrUid, analyses = new List<CategoryFactor>());
                    analyses.Add(categoryFactor);
                }
            }

            foreach (var factor in extraFactors)
            {
                catFactorsMap.TryGetValue(factor.OrigUidOrUid, out var analyses);
                if (analyses == null)
                    catFactorsMap.Add(factor.OrigUidOrUid, analyses = new List<CategoryFactor>());
                analyses.Add(factor);
            }
            foreach (var analyses in catFactorsMap.Values)
            {
                // A lone factor has nothing to align with.
                if (analyses.Count <= 1) continue;
                // Union of leaves over the group, keeping the first leaf seen for each Uid.
                var leafs = analyses.SelectMany(c => c.Leafs()).GroupBy(c => c.Uid).Select(c => c.First());
                var maxIndex = analyses.Select(f => f.MaxSize()).Max();

                foreach (var factor in analyses)
                {
                    var startIndex = maxIndex;
                    // Leaves missing from this factor are cloned with the factor as owner; each
                    // clone gets an Index from a counter that restarts at maxIndex for every
                    // factor.
                    var adds = leafs.Except(factor.Leafs()).Select(c => c.Clone(factor)).ToList();
                    adds.ForEach(c =>
                    {
                        c.SetIncluded(false);
                        c.Index = startIndex++;
                    });

                    if (adds.Count > 0)
                    {
                        factor.Classes.AddRange(adds);
                        // Only factors that actually received classes are flagged as changed.
                        factor.HasChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Non-classification analyses are skipped, even when they hold category factors.
        /// </summary>
        public void SaveCategories(XmlElement variablesNode)
        {
            foreach (var analyse in this)
            {
                if (analyse.Method.IsClassification)
                {
                    foreach (var factor in analyse.CategoryFactors)
                    {
                        factor.Save(variablesNode, true);
                    }                        
                }
            }
        }
    }
}
