// Test helper, not WPF: an Application with no current instance, so that code which logs or reads
// App.License runs in the Linux test host as on an install with no licence.
using System.Windows.Threading;

namespace System.Windows;

public class Application : DispatcherObject
{
    public static Application? Current => null;
}
