/*
 * Chooses the value that image data is divided by for display, and returns it or its reciprocal
 * depending on an enabled flag. X-ray input, references or the maximum signal set the main value.
 * A second value, used when disabled, is set only by the reference path or the float constructor.
 */
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.References;

namespace Jallavia.Breeze.Api.Util.Type;

public class MaxValueForVisualization
{
    private readonly float _maxValue;
    private readonly float _maxValueDisabled;

    /// <summary>
    /// Set only on the reference path; the other constructors leave it false.
    /// </summary>
    public bool UsingReferences;

    /// <summary>
    /// The reference branch runs after the x-ray branch and overwrites its 65535 when references
    /// apply. Without references, the x-ray value is kept and the maximum signal is used only for
    /// non-x-ray input.
    /// </summary>
    public MaxValueForVisualization(bool hasReferences, RtFramePredictor.ReferenceTypeEnum referenceType,
        MaxSignal maxSignal, bool isXray = false, RtWorkflow.ReferenceConvertTo convertTo =
            RtWorkflow.ReferenceConvertTo.None, float maxSignalForReferences = 10)
    {
        if (isXray)
        {
            _maxValue = 65535;
        }

        if (convertTo != RtWorkflow.ReferenceConvertTo.None ||
            (hasReferences && RtReference.UsingWhite(referenceType)))
        {
            _maxValue = maxSignalForReferences;
            // With references on, disabling switches the divisor to 1, for example 10 when enabled
            // and 1 when disabled.
            _maxValueDisabled = 1;
            UsingReferences = true;
        }
        else if (!isXray)
        {
            _maxValue = maxSignal.Value;
        }
    }

    /// <summary>
    /// Takes Value directly, not MaxPixelValue, and sets no disabled value.
    /// </summary>
    public MaxValueForVisualization(MaxSignal maxSignal) : this(maxSignal.Value)
    {
    }

    public MaxValueForVisualization(float maxValue, float maxValueDisabled = 0)
    {
        _maxValue = maxValue;
        _maxValueDisabled = maxValueDisabled;
    }

    public float GetValue(bool enabled)
    {
        // A disabled value of 0 means none was given, so the main value is returned in both
        // states.
        if (!enabled && _maxValueDisabled > 0) return _maxValueDisabled;
        return _maxValue;
    }

    public float Inverted(bool enabled)
    {
        float maxValue = GetValue(enabled);

        // A value of 0 gives 0 instead of an infinite factor.
        if (maxValue > 0) return 1f / maxValue;
        return 0f;
    }
}
