// Part of the serial-device stand-ins (stubs/SchneiderMotorSimulator, stubs/CameraLiftSimulator): a
// pseudo-terminal whose other end (PortPath, e.g. /dev/pts/3) the driver opens as its serial port. It
// can be linked under a port name, e.g. COM7, which .NET opens on Linux as a file in the working folder.
// Linux only.
using System.Runtime.InteropServices;
using System.Text;

namespace Jallavia.Stubs;

internal sealed class PseudoTerminal : IDisposable
{
    private readonly int _master;
    private readonly int _slave;

    /// <param name="link">A path (relative to the working folder) to link to the terminal, or null.</param>
    public PseudoTerminal(string? link)
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        var name = new byte[256];
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0 || ptsname_r(_master, name, name.Length) != 0)
            throw new IOException("Could not open a pseudo-terminal");
        PortPath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

        // The slave side stays open so reads on the master never fail while no client is
        // connected; raw mode keeps the line discipline off (no echo, binary frames as sent).
        _slave = open(PortPath, O_RDWR | O_NOCTTY);
        var termios = new byte[256];
        if (_slave >= 0 && tcgetattr(_slave, termios) == 0)
        {
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);
        }

        if (link != null)
        {
            LinkPath = Path.GetFullPath(link);
            File.Delete(LinkPath);
            File.CreateSymbolicLink(LinkPath, PortPath);
        }
    }

    public string PortPath { get; }

    public string? LinkPath { get; }

    /// <summary>Waits up to 50 ms for bytes from the driver; returns how many were read (0 for none).</summary>
    public int Read(byte[] buffer)
    {
        var poll = new PollFd { fd = _master, events = POLLIN };
        if (Poll(ref poll, 1, 50) <= 0) return 0;
        var n = read(_master, buffer, buffer.Length);
        if (n > 0) return (int)n;
        Thread.Sleep(10);
        return 0;
    }

    /// <summary>Writes count bytes; returns how many were written.</summary>
    public int Write(byte[] bytes, int count) => (int)write(_master, bytes, count);

    public void Dispose()
    {
        if (LinkPath != null) File.Delete(LinkPath);
        close(_master);
        if (_slave >= 0) close(_slave);
    }

    private const int O_RDWR = 2, O_NOCTTY = 0x100;
    private const short POLLIN = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int fd; public short events; public short revents; }

    [DllImport("libc.so.6", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc.so.6", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc.so.6", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc.so.6", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, nint len);
    [DllImport("libc.so.6", SetLastError = true)] private static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);
    [DllImport("libc.so.6", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc.so.6", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc.so.6", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
    [DllImport("libc.so.6", EntryPoint = "poll", SetLastError = true)] private static extern int Poll(ref PollFd fds, nuint n, int timeout);
    [DllImport("libc.so.6", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc.so.6", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc.so.6")] private static extern void cfmakeraw(byte[] termios);
}
