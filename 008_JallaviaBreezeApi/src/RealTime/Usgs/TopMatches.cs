/*
 * Keeps at most maxItems matches, sorted by descending score, and drops the lowest when a better
 * one arrives.
 */
using System;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.RealTime.Usgs
{
    public class TopMatches
    {
        private int _maxItems;
        private readonly List<(Match match, double score)> _matches;
        public TopMatches(int maxItems = 5)
        {
            _maxItems = maxItems;
            _matches = new(_maxItems + 1);
        }

        public void AddMatch(Match match, double score)
        {
            if (_matches.Count == _maxItems && score <= _matches[^1].score) return;

            // An equal score stops the scan, so a newer tie goes ahead of older ones. For example,
            // with a limit of 3, adding 0.8 to [0.9, 0.7, 0.5] gives [0.9, 0.8, 0.7].
            int index = 0;
            while (index < _matches.Count && score < _matches[index].score) ++index;

            _matches.Insert(index, (match, score));
            if (_matches.Count > _maxItems) _matches.RemoveAt(_maxItems);
        }

        public IReadOnlyList<(Match match, double score)> GetMatches() => _matches;

        public readonly record struct Match(double Score, double Depth, int Index);

    }
}
