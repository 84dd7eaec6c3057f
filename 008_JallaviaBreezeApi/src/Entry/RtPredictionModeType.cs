/*
 * The values start at 1, so the default value 0 matches no named mode.
 */
namespace Jallavia.Breeze.Api.Entry;

public enum RtPredictionModeType
{
    Normal = 1,
    ObjectToPixelsPipeline = 2,
    Rgb = 3
}
