// Test helper, not WPF: the members of WindowsBase that the app's logging names, so that code
// which logs can run in the Linux test host. Invoke runs the callback on the calling thread.
namespace System.Windows.Threading;

public class Dispatcher
{
    public void Invoke(Action callback) => callback();
}

public class DispatcherObject
{
    public Dispatcher Dispatcher { get; } = new();
}
