/*
 * Receives NavigationRequest messages over a named pipe and raises RequestReceived for each one.
 * Start launches a single background loop. For each connection the loop creates a one-instance
 * server, waits for a client, reads one message, deserializes it as JSON and fires the event. Stop
 * cancels the loop and clears the task so Start can run again. Pipe errors pause the loop for a
 * second before it retries, and cancellation ends it.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PDFToolkit.Models;

namespace PDFToolkit.Services;

public class PipeServer : IDisposable
{
    private readonly string _pipeName;
    private CancellationTokenSource? _cts;
    private Task? _listenerTask;

    public event Action<NavigationRequest>? RequestReceived;

    public PipeServer(string pipeName)
    {
        _pipeName = pipeName;
    }

    public void Start()
    {
        // Prevents a second loop while one exists; Stop sets the task back to null so a later
        // Start works.
        if (_listenerTask != null) return;

        _cts = new CancellationTokenSource();
        _listenerTask = ListenAsync(_cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _listenerTask = null;
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(token);

                // Read request
                byte[] buffer = new byte[4096];
                // One read of up to 4096 bytes is taken as the whole message; a client that closes
                // without writing yields 0 bytes and an empty string, which is skipped.
                int bytesRead = await server.ReadAsync(buffer, 0, buffer.Length, token);
                string json = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        var request = JsonSerializer.Deserialize<NavigationRequest>(json);
                        // Deserialize returns null for the JSON literal null, so such a message
                        // raises no event.
                        if (request != null)
                        {
                            RequestReceived?.Invoke(request);
                        }
                    }
                    catch
                    {
                        // Malformed JSON, ignore
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Stop cancelled the wait or the read, so the loop ends instead of retrying.
                break;
            }
            catch
            {
                // Pipe error, wait and retry
                try
                {
                    await Task.Delay(1000, token);
                }
                catch
                {
                    // Cancellation during the one-second pause also ends the loop.
                    break;
                }
            }
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
