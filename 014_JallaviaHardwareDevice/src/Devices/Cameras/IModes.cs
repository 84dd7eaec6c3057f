/*
 * Models camera modes by integer id. The Mode property reads a name through GetMode and writes by
 * parsing the id text. The static GetModes always throws NotImplementedException.
 */
using System;


namespace Jallavia.Hardware.Device.Devices.Cameras;

public interface IModes
{
    public static string[] GetModes(in CommandArgs d)
    {
        throw new NotImplementedException("Not yet implemented");
    }

    string Mode
    {
        get => GetMode();
        // int.Parse uses the current culture and throws on null, non-numeric or out-of-range text.
        // For example, "3" calls SetModeId(3).
        set => SetModeId(int.Parse(value));
    }

    public string GetMode();

    public int GetModeId();

    public void SetModeId(int modeId);
}
