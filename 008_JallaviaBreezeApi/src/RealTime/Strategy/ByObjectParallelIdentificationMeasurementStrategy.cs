using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// Follows several objects at once: the sample pixels of each line are joined (8-neighbourhood)
/// to the objects of the line before. An object whose next line holds none of its pixels is done
/// and becomes the base area of a measurement; while other objects are still open the measurement
/// is partial, and the lines from the earliest open object on stay for the next one. Objects
/// smaller than minPixels are dropped.
/// </summary>
public class ByObjectParallelIdentificationMeasurementStrategy(int cameraId, int minPixels, bool cropImage) : IMeasurementStrategy
{
    private sealed class OpenObject
    {
        public RtIdentifiedObject Object = new(0);
        public List<(int start, int end)> LastRuns = new();
        public List<(int start, int end)> NewRuns = new();
        public int StartY;
        public OpenObject MergedInto;

        public OpenObject Resolve()
        {
            var o = this;
            while (o.MergedInto != null)
                o = o.MergedInto;
            return o;
        }
    }

    private List<OpenObject> _open = new();
    private readonly List<OpenObject> _finished = new();
    private int _lastLine = -1;
    private int _nextObjectStartLine;

    public int CameraId => cameraId;

    public bool ShouldStartMeasurement(SampleInLine line, int maxLines)
    {
        if (line.Count == 0)
            return false;
        Reset();
        ProcessLine(line, 0, minArea: 0, force: false);
        return true;
    }

    public bool ShouldStopMeasurement(int maxLines, RtObjectIdentification.FrameStacksAndSamplePixelCount currentFrameStacks,
        SampleInLine line, int minArea)
    {
        var y = currentFrameStacks.Count - 1;
        if (y > _lastLine)
            ProcessLine(line, y, minArea, force: currentFrameStacks.Count >= maxLines);
        return _finished.Count > 0;
    }

    public bool IsValidMeasurement(RtObjectIdentification.FrameStacksAndSamplePixelCount currentFrameStacks, int minArea)
    {
        return _finished.Count > 0;
    }

    /// <summary>
    /// The earliest finished object.
    /// </summary>
    public ISpatialObject BaseArea => _finished.Count > 0 ? _finished[0].Object : null;

    public bool IsPartial => _open.Count > 0 || _finished.Count > 1;

    public int GetNextObjectStartLine() => _nextObjectStartLine;

    public bool CropImage => cropImage;

    /// <summary>
    /// The object handed out is forgotten; the remaining objects are moved up to the line where
    /// the next measurement begins.
    /// </summary>
    public void Applied()
    {
        if (_finished.Count == 0)
            return;
        _finished.RemoveAt(0);
        var remaining = _open.Concat(_finished).ToList();
        _nextObjectStartLine = remaining.Count > 0 ? remaining.Min(o => o.StartY) : _lastLine + 1;
        foreach (var o in remaining)
        {
            o.Object.DecreaseY(_nextObjectStartLine);
            o.StartY -= _nextObjectStartLine;
        }
        _lastLine -= _nextObjectStartLine;
    }

    public void Release() => Reset();

    public void CleanUp() => Reset();

    private void Reset()
    {
        _open = new List<OpenObject>();
        _finished.Clear();
        _lastLine = -1;
        _nextObjectStartLine = 0;
    }

    private void ProcessLine(SampleInLine line, int y, int minArea, bool force)
    {
        _lastLine = y;
        var values = line.Values;
        for (var x = 0; x < values.Length; x++)
        {
            if (!values[x])
                continue;
            var start = x;
            while (x + 1 < values.Length && values[x + 1])
                x++;
            AddRun(start, x, y);
        }

        var stillOpen = new List<OpenObject>();
        foreach (var o in _open)
        {
            if (o.MergedInto != null)
                continue;
            if (o.NewRuns.Count == 0 || force)
            {
                o.Object.AnalyseObject(new ObjectModes());
                if (o.Object.PixelCount >= Math.Max(Math.Max(minPixels, minArea), 1))
                    _finished.Add(o);
            }
            else
            {
                (o.LastRuns, o.NewRuns) = (o.NewRuns, new List<(int, int)>());
                stillOpen.Add(o);
            }
        }
        _open = stillOpen;
        _finished.Sort((a, b) => a.StartY.CompareTo(b.StartY));
    }

    private void AddRun(int start, int end, int y)
    {
        OpenObject target = null;
        foreach (var o in _open)
        {
            if (o.MergedInto != null || !o.LastRuns.Any(r => r.start <= end + 1 && r.end >= start - 1))
                continue;
            if (target == null)
            {
                target = o;
            }
            else if (o != target)
            {
                target.Object.MergeObjects(null, o.Object);
                target.LastRuns.AddRange(o.LastRuns);
                target.NewRuns.AddRange(o.NewRuns);
                target.StartY = Math.Min(target.StartY, o.StartY);
                o.MergedInto = target;
            }
        }

        if (target == null)
        {
            target = new OpenObject { StartY = y };
            _open.Add(target);
        }
        for (var x = start; x <= end; x++)
            target.Object.Add(x, y);
        target.NewRuns.Add((start, end));
    }
}
