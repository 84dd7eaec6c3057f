namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// The outlines of an object: the first is its border. Same reuse scheme as RtPixelList: Length
/// counts live paths, later slots are spare objects.
/// </summary>
public class RtPathList
{
    public readonly List<RtPath> List = [];

    public int Length { get; private set; }

    public RtPath this[int i] => List[i];

    /// <summary>
    /// The border, null while there is no path.
    /// </summary>
    public RtPath First => Length > 0 ? List[0] : null;

    /// <summary>
    /// Drops all paths and returns the first one, emptied, to be filled again.
    /// </summary>
    public RtPath Reset()
    {
        if (List.Count == 0) List.Add(new RtPath());
        List[0].Reset();
        Length = 1;
        return List[0];
    }

    /// <summary>
    /// Appends copies of the other list's paths.
    /// </summary>
    public void Add(RtPathList other)
    {
        for (var i = 0; i < other.Length; i++)
        {
            var path = new RtPath();
            path.AddRange(other[i]);
            if (Length < List.Count) List[Length] = path;
            else List.Add(path);
            Length++;
        }
    }

    public void DecreaseY(int value)
    {
        for (var i = 0; i < Length; i++) List[i].DecreaseY(value);
    }

    public void CleanUp()
    {
        foreach (var path in List) path.CleanUp();
        List.Clear();
        Length = 0;
    }
}
