/*
 * Stores integers in insertion order and converts between them and a compact text form in which
 * commas separate items and a dash marks an inclusive range. The string constructor parses that
 * form by expanding each range into every value it covers. ToString goes the other way by grouping
 * runs of consecutive values. Enumeration, GetList and HasData all read the same backing list, and
 * Add appends to it.
 */
using System.Collections;
using System.Numerics;

namespace Jallavia.Breeze.Api.Entry.Analyses;

public class CompactIntegerList : IEnumerable<int>
{
    private readonly List<int> list = new();

    public CompactIntegerList()
    {
    }

    /// <param name="integerString">Example 1-3,5,7,10-70</param>
    public CompactIntegerList(string integerString)
    {
        // A null or empty string leaves the list empty rather than failing to parse.
        if (!string.IsNullOrEmpty(integerString))
        {
            string[] intervals = integerString.Split(',');
            foreach (string interval in intervals)
            {
                list.AddRange(ParseInterval(interval));
            }
        }
    }

    public void Add(int i)
    {
        list.Add(i);
    }

    public override string ToString()
    {
        return string.Join(",", CreateIntervals());
    }

    /// <summary>
    /// A text item containing a dash is split into its two ends and expanded. Any other item is
    /// parsed as a single integer, and text that is not an integer makes int.Parse throw.
    /// </summary>
    private List<int> ParseInterval(string interval)
    {
        if (interval.Contains("-"))
        {
            string[] intInterval = interval.Split('-');
            return Range(int.Parse(intInterval[0]), int.Parse(intInterval[1]));
        }

        return [int.Parse(interval)];
    }

    /// <summary>
    /// The range includes both ends, so 3 to 5 gives 3, 4 and 5. When start is greater than end the
    /// loop never runs and nothing is added.
    /// </summary>
    private List<int> Range(int start, int end)
    {
        List<int> res = new();
        for (int i = start; i <= end; i++)
        {
            res.Add(i);
        }

        return res;
    }

    /// <summary>
    /// The list is walked in insertion order, and a run grows only while each value is exactly one
    /// more than the one before it. For 1,2,3,5 this gives "1-3" and "5". Unsorted or repeated
    /// values simply start new runs, so 3,2 gives "3" and "2".
    /// </summary>
    private List<string> CreateIntervals()
    {
        List<string> res = new();
        int? last = null;
        int? startInterval = null;
        int? endInterval = null;

        foreach (int current in list)
        {
            if (last != null)
            {
                if (current - 1 == last)
                {
                    endInterval = current;
                }
                else
                {
                    res.Add(CreateInterval(startInterval.Value, endInterval.Value));
                    endInterval = null;
                    startInterval = null;
                }
            }

            // This also runs right after a run is closed, so the value that broke the run becomes
            // the start of the next one.
            if (startInterval == null)
            {
                startInterval = current;
                endInterval = current;
            }

            last = current;
        }

        // The final run is still open when the loop ends, so it is written here. An empty list
        // produces no runs at all.
        if (startInterval != null)
        {
            res.Add(CreateInterval(startInterval.Value, endInterval.Value));
        }

        return res;
    }

    private string CreateInterval(int startI, int endI)
    {
        if (startI == endI)
        {
            return startI.ToString();
        }

        return string.Format("{0}-{1}", startI, endI);
    }

    public IEnumerator<int> GetEnumerator()
    {
        return list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return list.GetEnumerator();
    }

    /// <summary>
    /// Returns the backing list itself, so the caller's changes show in this object.
    /// </summary>
    public List<int> GetList()
    {
        return list;
    }

    public bool HasData()
    {
        return list.Count > 0;
    }
}
