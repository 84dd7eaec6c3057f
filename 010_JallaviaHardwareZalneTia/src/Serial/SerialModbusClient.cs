using System.IO.Ports;

namespace Jallavia.Hardware.Device.Devices.Serial;

/// <summary>
/// Modbus RTU client on a serial port (8 data bits, no parity, one stop bit) for one unit. Writes
/// use function codes 0x05 (single coil) and 0x06 (single register); the current draw is read
/// with 0x04 (input register). Calls are serialised; an exception response or a bad checksum
/// throws an IOException.
/// </summary>
public sealed class SerialModbusClient : IDisposable
{
    /// <summary>Input register holding the motor current in mA.</summary>
    private const ushort RegCurrentDraw = 0x5012;

    private readonly SerialPort _port;
    private readonly byte _unit;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SerialModbusClient(string portName, int baudRate, int unit)
    {
        _unit = (byte)unit;
        _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { ReadTimeout = 500, WriteTimeout = 500 };
        _port.Open();
    }

    public Task WriteSingleRegisterAsync(ushort address, ushort value) =>
        Task.Run(() => Request(0x06, address, value, 8));

    public Task WriteSingleCoilAsync(ushort address, bool value) =>
        Task.Run(() => Request(0x05, address, value ? (ushort)0xFF00 : (ushort)0x0000, 8));

    public int GetCurrentDrawMilliamperes()
    {
        var response = Request(0x04, RegCurrentDraw, 1, 7);
        return (response[3] << 8) | response[4];
    }

    /// <summary>Sends unit, function, address and value (or count) and returns the whole response frame.</summary>
    private byte[] Request(byte function, ushort address, ushort value, int responseLength)
    {
        var frame = WithCrc([_unit, function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value]);
        _lock.Wait();
        try
        {
            _port.DiscardInBuffer();
            _port.Write(frame, 0, frame.Length);
            var response = new byte[responseLength];
            var read = 0;
            while (read < responseLength)
            {
                read += _port.Read(response, read, responseLength - read);
                // An exception response is 5 bytes: unit, function | 0x80, code, CRC.
                if (read >= 5 && (response[1] & 0x80) != 0)
                {
                    throw new IOException($"Modbus unit {_unit} rejected function 0x{function:X2} at 0x{address:X4} with exception code {response[2]}");
                }
            }

            var expected = WithCrc(response[..^2]);
            if (response[0] != _unit || response[1] != function || expected[^2] != response[^2] || expected[^1] != response[^1])
            {
                throw new IOException($"Invalid Modbus response from unit {_unit} for function 0x{function:X2}");
            }

            return response;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>The message followed by its Modbus CRC-16 (polynomial 0xA001, low byte first).</summary>
    private static byte[] WithCrc(byte[] message)
    {
        ushort crc = 0xFFFF;
        foreach (var b in message)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
        }

        return [.. message, (byte)crc, (byte)(crc >> 8)];
    }

    public void Dispose()
    {
        _port.Dispose();
        _lock.Dispose();
    }
}
