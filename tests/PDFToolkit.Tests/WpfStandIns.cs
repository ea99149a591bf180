using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace PDFToolkit.Tests;

/// <summary>
/// Hands the app's references to PresentationFramework and WindowsBase (10.0.0.0) the test
/// helpers in wpf/, in a context of their own: the runtime's WindowsBase facade (4.0.0.0) in the
/// default context does not bind them. Installed before any test compiles app code.
/// </summary>
internal sealed class WpfStandIns : AssemblyLoadContext
{
    private static readonly WpfStandIns Context = new();

    private WpfStandIns() : base("WpfStandIns") { }

    [ModuleInitializer]
    internal static void Install() =>
        Default.Resolving += (_, name) => Context.Load(name);

    protected override Assembly? Load(AssemblyName name) =>
        name.Name is "PresentationFramework" or "WindowsBase"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "wpf", name.Name + ".dll"))
            : null;
}
