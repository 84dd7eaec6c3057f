namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// The set of object properties the steps after a segmentation need (border, averages, ...).
/// </summary>
public class ObjectModes : HashSet<ObjectMode>
{
    public ObjectModes(params ObjectMode[] modes) : base(modes)
    {
    }

    public bool IsAverage => Contains(ObjectMode.Averages);

    public bool IsBorder => Contains(ObjectMode.Border);
}
