/*
 * Allows one running instance per application id. The instance that creates the named mutex also
 * starts a pipe server and raises RequestReceived for each request that arrives, while later
 * instances forward their request over the same pipe name. IsFirstInstance stays false until
 * TryAcquire has run.
 */
using PDFToolkit.Models;

namespace PDFToolkit.Services;

public sealed class SingleInstanceService : IDisposable
{
    private readonly string _mutexName;
    private readonly string _pipeName;
    private Mutex? _mutex;
    private PipeServer? _pipeServer;
    private bool _isFirstInstance;

    public event Action<NavigationRequest>? RequestReceived;

    public bool IsFirstInstance => _isFirstInstance;

    public SingleInstanceService(string applicationId = "PDFToolkit")
    {
        // The Global prefix puts the mutex in the machine-wide namespace, so instances in other
        // sessions see it too.
        _mutexName = $@"Global\{applicationId}.Mutex";
        _pipeName = $"{applicationId}.Pipe";
    }

    public bool TryAcquire()
    {
        _mutex = new Mutex(true, _mutexName, out _isFirstInstance);
        if (_isFirstInstance)
        {
            _pipeServer = new PipeServer(_pipeName);
            _pipeServer.RequestReceived += OnPipeRequest;
            _pipeServer.Start();
        }
        return _isFirstInstance;
    }

    public bool ForwardToFirstInstance(NavigationRequest request)
    {
        return PipeClient.SendRequest(_pipeName, request);
    }

    public bool ForwardToFirstInstance(CommandLineArguments args)
    {
        // Sends the action as its enum name in lower case, together with the file path.
        var request = new NavigationRequest
        {
            Action = args.Action.ToString().ToLowerInvariant(),
            FilePath = args.FilePath
        };
        return PipeClient.SendRequest(_pipeName, request);
    }

    private void OnPipeRequest(NavigationRequest request)
    {
        RequestReceived?.Invoke(request);
    }

    public void Dispose()
    {
        // The pipe server is disposed before the mutex is released.
        _pipeServer?.Dispose();
        _mutex?.Close();
        _mutex?.Dispose();
    }
}
