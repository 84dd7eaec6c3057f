/*
 * Keeps clustering-feature summaries for a BIRCH-style tree, where each CFEntry holds a point
 * count N, a linear sum LS and a per-component squared sum SS. AddDataPoint wraps a vector as a
 * one-point entry and passes it to InsertEntry at the root node. MergeEntries adds two summaries
 * component by component, and Distance compares entries by their centroids.
 */
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.ML.Clustering; 

public class Birch {

    private int maxEntries;
    private double branchingFactor;
    private CFNode rootNode;

    public Birch(int maxEntries, double branchingFactor) {
        this.maxEntries = maxEntries;
        this.branchingFactor = branchingFactor;
        rootNode = new CFNode(maxEntries);
    }

    public void AddDataPoint(Vector<double> dataPoint) {

        // For one point SS is its squares, e.g. (1, 2) gives (1, 4), so merged entries carry the
        // sum of squares of all their points.
        var entry = new CFEntry(1, dataPoint, dataPoint.PointwisePower(2));
        InsertEntry(rootNode, entry);
    }
    
    public void BuildClusterHierarchy() { }

    public class CFEntry {

        public CFEntry(int n, Vector<double> ls, Vector<double> ss) {
            N = n;
            LS = ls;
            SS = ss;
        }

        public int N { get; set; }
        public Vector<double> LS { get; set; }
        public Vector<double> SS { get; set; }
    }

    public class CFNode {

        public CFNode(int maxEntries) {
            Entries = new List<CFEntry>(maxEntries);
            MaxEntries = maxEntries;
        }

        public List<CFEntry> Entries { get; set; }
        public int MaxEntries { get; set; }
    }
    
    private void InsertEntry(CFNode node, CFEntry entry) { }

    private double Distance(CFEntry a, CFEntry b) {
        // The centroid is LS / N; e.g. N = 2 and LS = (4, 6) give (2, 3).
        var centroidA = a.LS / a.N;
        var centroidB = b.LS / b.N;
        return (centroidA - centroidB).L2Norm();
    }

    private CFEntry MergeEntries(CFEntry a, CFEntry b) {

        var mergedN = a.N + b.N;
        var mergedLS = a.LS + b.LS;
        var mergedSS = a.SS + b.SS;

        return new CFEntry(mergedN, mergedLS, mergedSS);
    }
}
