namespace Jallavia.Breeze.Api.RealTime.Unmixing;

#region ReferenceHelper

/// <summary>
/// Helper method to take care of unmathced data sets.
/// </summary>
public class ReferenceHelper
{
    /// <summary>
    /// Method to find matching Array indexes from different lengths.
    /// </summary>
    /// <param name="data"> The data to find the achtching indexes from.</param>
    /// <param name="val"> The value to find.</param>
    /// <returns> The index of the smallest value from the provided value found in data.</returns>
    public static int FindIndexFromNearestLargerValue(float[] data, float val)
    {
        var nearest = 0f;
        var index = -1;
        var init = 0;
        
        // Assumes ascending data; values outside its range give -1, an exact match returns at
        // once.
        if (val < data[0] || val > data[data.Length - 1])
            return -1;
        
        for (var i = 0; i < data.Length; i++)
        {
            var difr = data[i] - val;
            if (difr == 0)
            {
                index = i;
                return index;
            }

            // Only points at or above val are candidates; ties keep the later index because of <=.
            if (difr < 0) continue;
            
            if (init == 0)
            {
                nearest = data[i] - val;
                ++init;
            }

            if (!(difr <= nearest))
                continue;
                
            nearest = difr;
            index = i;
        }

        return index;
    }
    
    /// <summary>
    /// Method to find matching Array indexes from different lengths.
    /// </summary>
    /// <param name="data"> The data to find the achtching indexes from.</param>
    /// <param name="val"> The value to find.</param>
    /// <returns> The index of the smallest value from the provided value found in data.</returns>
    public static int FindIndexFromNearestSmallerValue(float[] data, float val)
    {
        var nearset = 0f;
        var index = -1;
        var init = 0;
        
        if (val < data[0] || val > data[data.Length - 1])
            return -1;
        
        for (var i = 0; i < data.Length; i++)
        {
            var difr = val - data[i];
            if (difr == 0)
            {
                index = i;
                return index;
            }

            // Only points at or below val are candidates; in ascending data the last one below
            // wins, e.g. data 1,2,3 and val 2.5 gives index 1.
            if (difr < 0) continue;
            
            if (init == 0)
            {
                nearset = val - data[i];
                ++init;
            }
            
            if (!(difr <= nearset))
                continue;
            
            nearset = difr;
            index = i;
        }

        return index;
    }
}


#endregion
