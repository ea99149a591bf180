/*
 * Sends one NavigationRequest as UTF-8 JSON to a named pipe on the local machine and reports
 * success as a bool.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using PDFToolkit.Models;

namespace PDFToolkit.Services;

public static class PipeClient
{
    public static bool SendRequest(string pipeName, NavigationRequest request)
    {
        try
        {
            using var pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            // Waits at most 2000 ms for a server; a timeout or any later failure lands in the
            // catch and returns false.
            pipeClient.Connect(2000);

            string json = JsonSerializer.Serialize(request);
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            pipeClient.Write(buffer, 0, buffer.Length);
            pipeClient.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
