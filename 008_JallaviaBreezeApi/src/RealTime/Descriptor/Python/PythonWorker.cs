using System.Diagnostics;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Python;

/// <summary>
/// Runs a user's Python script in its own interpreter process, kept open for all frames. Each call
/// writes to the script's stdin two little-endian int32 (number of values, band count) and the
/// float32 values (pixel by pixel, the bands of a pixel together), and reads from its stdout one
/// int32 (number of results) and that many float32 results.
/// </summary>
public sealed class PythonWorker : IDisposable
{
    private readonly Process _process;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public PythonWorker(string interpreter, string scriptFile)
    {
        var startInfo = new ProcessStartInfo(string.IsNullOrEmpty(interpreter) ? "python3" : interpreter)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-u");
        startInfo.ArgumentList.Add(scriptFile);
        _process = Process.Start(startInfo) ?? throw new InvalidOperationException("Cannot start " + startInfo.FileName);
        _writer = new BinaryWriter(_process.StandardInput.BaseStream);
        _reader = new BinaryReader(_process.StandardOutput.BaseStream);
    }

    public float[] ProcessFrame(Span<float> data, int bandCount)
    {
        lock (_process)
        {
            _writer.Write(data.Length);
            _writer.Write(bandCount);
            foreach (var v in data)
                _writer.Write(v);
            _writer.Flush();

            var count = _reader.ReadInt32();
            var result = new float[count];
            for (var i = 0; i < count; i++)
                result[i] = _reader.ReadSingle();
            return result;
        }
    }

    public void Dispose()
    {
        try
        {
            _writer.Dispose();
            if (!_process.WaitForExit(2000))
                _process.Kill();
        }
        catch (InvalidOperationException)
        {
            // the process has already ended
        }
        _process.Dispose();
    }
}
