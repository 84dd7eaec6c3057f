using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.Util.Pca.MarengoTodeschini;

/// <summary>
/// One selected sample: its row in the score matrix.
/// </summary>
public record MtSample(int Idx);

public class MtSelection
{
    public List<MtSample> Samples { get; } = [];
}

/// <summary>
/// Selects samples that represent a set of points in score space (rows of the score matrix): a
/// spread start (the point nearest the centre, then each time the point farthest from those taken)
/// and then rounds in which every selected sample moves to the medoid of the points nearest to it.
/// </summary>
public class MarengoTodeschini2
{
    private readonly Matrix<float> _scores;

    public MarengoTodeschini2(Matrix<float> scores)
    {
        _scores = scores;
    }

    private float Distance(int a, int b)
    {
        float sum = 0;
        for (var c = 0; c < _scores.ColumnCount; c++)
        {
            var d = _scores[a, c] - _scores[b, c];
            sum += d * d;
        }

        return sum;
    }

    public MtSelection SelectSamples(int number, int iterations)
    {
        var n = _scores.RowCount;
        var count = Math.Min(number, n);
        var selection = new MtSelection();
        if (count <= 0) return selection;

        // Start at the point nearest the centre of all points.
        var centre = _scores.ColumnSums() / n;
        var first = Enumerable.Range(0, n).MinBy(i => (_scores.Row(i) - centre).L2Norm());
        var selected = new List<int> { first };
        var nearest = Enumerable.Range(0, n).Select(i => Distance(i, first)).ToArray();
        while (selected.Count < count)
        {
            var next = Enumerable.Range(0, n).MaxBy(i => nearest[i]);
            selected.Add(next);
            for (var i = 0; i < n; i++) nearest[i] = Math.Min(nearest[i], Distance(i, next));
        }

        for (var iteration = 0; iteration < iterations; iteration++)
        {
            // Each point belongs to its nearest selected sample.
            var groups = selected.Select(_ => new List<int>()).ToList();
            for (var i = 0; i < n; i++)
            {
                groups[Enumerable.Range(0, selected.Count).MinBy(s => Distance(i, selected[s]))].Add(i);
            }

            var changed = false;
            for (var s = 0; s < selected.Count; s++)
            {
                var group = groups[s];
                if (group.Count == 0) continue;
                var medoid = group.MinBy(candidate => group.Sum(i => Distance(i, candidate)));
                if (medoid != selected[s])
                {
                    selected[s] = medoid;
                    changed = true;
                }
            }

            if (!changed) break;
        }

        selection.Samples.AddRange(selected.Select(i => new MtSample(i)));
        return selection;
    }
}
