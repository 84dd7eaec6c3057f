/*
 * Serves newline-delimited text over a loopback TCP port. The constructor starts listening and
 * launches an accept loop. Each accepted connection gets its own read task, which passes every
 * received line and its sender to the callback, while Send broadcasts a line to every registered
 * client. The client set is a concurrent dictionary used only for its keys; the accept loop, read
 * tasks, Send and Dispose all share it. A client leaves it when its stream ends, a read fails or a
 * write to it fails, and one cancellation source stops both accepting and pending reads.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NLog;

namespace Jallavia.Breeze.Runtime;

/// <summary>
/// A TCP port on 127.0.0.1 that carries one JSON object per text line: each line a client sends
/// is handed to the line handler, and Send writes a line to every connected client.
/// </summary>
public sealed class LineServer : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly TcpListener _listener;
    private readonly Action<string, LineClient> _onLine;
    private readonly ConcurrentDictionary<LineClient, byte> _clients = new();
    private readonly CancellationTokenSource _cancellation = new();

    public LineServer(int port, Action<string, LineClient> onLine = null)
    {
        _onLine = onLine;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>
    /// With port 0 the system picks a free port, and this reads the port actually bound.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Send(string line)
    {
        foreach (var client in _clients.Keys)
        {
            if (!client.Send(line))
            {
                // A failed write only drops the client from the broadcast set; it is not disposed
                // here.
                _clients.TryRemove(client, out _);
            }
        }
    }

    private async Task AcceptAsync()
    {
        while (!_cancellation.IsCancellationRequested)
        {
            TcpClient tcpClient;
            try
            {
                tcpClient = await _listener.AcceptTcpClientAsync(_cancellation.Token);
            }
            catch (Exception) when (_cancellation.IsCancellationRequested)
            {
                return;
            }

            var client = new LineClient(tcpClient);
            _clients[client] = 0;
            _ = Task.Run(() => ReadAsync(client));
        }
    }

    private async Task ReadAsync(LineClient client)
    {
        try
        {
            using var reader = new StreamReader(client.Stream, Encoding.UTF8);
            // ReadLineAsync yields null at end of stream, ending the loop; the callback runs on
            // this client's read task, so callbacks for different clients may run concurrently.
            while (await reader.ReadLineAsync(_cancellation.Token) is { } line)
            {
                if (_onLine != null)
                {
                    _onLine(line, client);
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            Logger.Debug($"Client left: {e.Message}");
        }
        finally
        {
            _clients.TryRemove(client, out _);
            client.Dispose();
        }
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        _listener.Stop();
        foreach (var client in _clients.Keys)
        {
            client.Dispose();
        }
    }
}

/// <summary>
/// One connected client; lines to it are written one at a time.
/// </summary>
public sealed class LineClient : IDisposable
{
    private readonly TcpClient _client;
    private readonly object _lock = new();

    public LineClient(TcpClient client)
    {
        _client = client;
        Stream = client.GetStream();
    }

    public NetworkStream Stream { get; }

    public bool Send(string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        lock (_lock)
        {
            try
            {
                Stream.Write(bytes);
                return true;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                return false;
            }
        }
    }

    public void Dispose() => _client.Dispose();
}
