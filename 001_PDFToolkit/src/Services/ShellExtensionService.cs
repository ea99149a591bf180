/*
 * Adds, removes and inspects a cascading "PDF Toolkit" entry in the Explorer right-click menu for
 * .pdf files by writing registry keys. The constructor records the executable path and whether the
 * process runs as an administrator. Register clears older key layouts, writes the menu under HKCU
 * and, when elevated, also under HKLM, then notifies the shell. Each submenu item launches the
 * executable with an --action and the clicked file. Diagnose reads both hives back into a text
 * report without changing them.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace PDFToolkit.Services;

public class ShellExtensionService
{
    private const string MenuName = "PDF Toolkit";
    private readonly string _executablePath;
    private readonly bool _isElevated;

    // Multi-level menu structure (SubCommands="") directly under the parent key.
    // Windows counts depth: level0=PDFToolkit → level1=shell → level2=tool → level3=command.
    // Adding a "shell" wrapper would increase depth to 4, exceeding Windows' 3-level limit.
    private static readonly (string label, string action, string key)[] MenuItems =
    {
        ("PDF Viewer", "pdf-viewer", "01_pdf-viewer"),
        ("Split PDF", "split", "02_split"),
        ("PDF Organizer", "merge", "03_merge"),
        ("Rotate PDF", "rotate", "04_rotate"),
        ("Compress", "compress", "05_compress"),
        ("Security", "protect", "06_protect"),
        ("Convert to/from images", "convert-to-images", "07_convert-to-images"),
        ("Watermark", "watermark", "08_watermark"),
        ("Signature", "sign", "09_sign"),
    };

    // Registration under .pdf SystemFileAssociations (affects only PDF files, no other file types)
    private static string HkcuRoot => @"Software\Classes\SystemFileAssociations\.pdf\shell\PDF Toolkit";
    /// <summary>
    /// Same subpath as HkcuRoot but under HKLM, where it applies to every user; it is only written
    /// or deleted when the process is elevated.
    /// </summary>
    private static string HklmRoot => @"SOFTWARE\Classes\SystemFileAssociations\.pdf\shell\PDF Toolkit";

    public ShellExtensionService()
    {
        _executablePath = GetExecutablePath();
        _isElevated = IsRunningElevated();
    }

    public bool IsRegistered
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(HkcuRoot);
            return key != null;
        }
    }

    public bool IsRegisteredMachineWide
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(HklmRoot);
            return key != null;
        }
    }

    public void Register()
    {
        ContextMenuLog.Log("Registration started");
        ContextMenuLog.Log($"Executable path: {_executablePath}");
        ContextMenuLog.Log($"Elevated: {_isElevated}");

        // Clean old wrong-format keys first
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SystemFileAssociations\.pdf\shell\PDFToolkit", false); } catch { }
        // Both deletes pass false, so a missing key is not an error, and the empty catch ignores
        // any other failure.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\*\shell\PDFToolkit", false); } catch { }

        // Unregister any existing
        if (IsRegistered) Unregister();

        // Register at .pdf SystemFileAssociations level (HKLM when elevated, HKCU always)
        if (_isElevated)
        {
            // HKLM is written only when elevated, so a non-elevated run registers for the current
            // user alone.
            RegisterAtPath(Registry.LocalMachine, HklmRoot, setIcon: true);
            ContextMenuLog.Log("Registered machine-wide (HKLM)");
        }

        // The HKCU copy is written in every case, so the menu exists for the current user even
        // when the HKLM write was skipped.
        RegisterAtPath(Registry.CurrentUser, HkcuRoot, setIcon: true);
        ContextMenuLog.Log("Registered per-user (HKCU)");

        NotifyShellRefresh();
        ContextMenuLog.Log("Shell refresh notified");
    }

    public void Unregister()
    {
        ContextMenuLog.Log("Unregistration started");
        // A failed HKCU removal is logged and does not stop the HKLM attempt or the shell
        // notification.
        try { Registry.CurrentUser.DeleteSubKeyTree(HkcuRoot, false); ContextMenuLog.Log("Removed HKCU registration"); }
        catch (Exception ex) { ContextMenuLog.Log($"Failed to remove HKCU: {ex.Message}"); }

        if (_isElevated)
        {
            // A non-elevated Unregister leaves any machine-wide registration in place.
            try { Registry.LocalMachine.DeleteSubKeyTree(HklmRoot, false); ContextMenuLog.Log("Removed HKLM registration"); }
            catch (Exception ex) { ContextMenuLog.Log($"Failed to remove HKLM: {ex.Message}"); }
        }

        NotifyShellRefresh();
    }

    private void RegisterAtPath(RegistryKey root, string path, bool setIcon)
    {
        using (var key = root.CreateSubKey(path))
        {
            key.SetValue("MUIVerb", MenuName);
            // An empty SubCommands value makes the parent a cascading menu whose items come from
            // its shell subkey, which the loop below fills.
            key.SetValue("SubCommands", "");
            key.SetValue("SeparatorBefore", "");
            if (setIcon && !string.IsNullOrEmpty(_executablePath))
                key.SetValue("Icon", _executablePath);
        }

        // Key names carry numeric prefixes so that, sorted by name, they follow the order of
        // MenuItems; the visible text is the MUIVerb value, not the key name.
        foreach (var (label, action, key) in MenuItems)
        {
            var itemPath = $@"{path}\shell\{key}";
            using (var itemKey = root.CreateSubKey(itemPath))
            {
                itemKey.SetValue("MUIVerb", label);
                using (var cmdKey = itemKey.CreateSubKey("command"))
                {
                    var cmd = $"\"{_executablePath}\" --action={action} --file=\"%1\"";
                    cmdKey.SetValue("", cmd);
                }
            }
        }
    }

    /// <summary>
    /// Returns a diagnostic report about the context menu registration state.
    /// </summary>
    public string Diagnose()
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== PDF Toolkit Context Menu Diagnostic ===");
        sb.AppendLine();

        // A missing or empty path is reported as NO instead of throwing.
        var exeExists = !string.IsNullOrEmpty(_executablePath) && File.Exists(_executablePath);
        sb.AppendLine($"Application path: {_executablePath ?? "(null)"}");
        sb.AppendLine($"Application exists: {(exeExists ? "YES" : "NO")}");
        sb.AppendLine($"Elevated: {_isElevated}");
        sb.AppendLine();

        CheckRegistryPath(sb, "HKCU", HkcuRoot, Registry.CurrentUser);
        CheckRegistryPath(sb, "HKLM", HklmRoot, Registry.LocalMachine);

        sb.AppendLine();
        // The per-user check comes first, so when both hives hold a registration only the per-user
        // result line is written.
        if (IsRegistered)
            sb.AppendLine("RESULT: Per-user registration exists. Context menu should appear when you right-click a .pdf file.");
        else if (IsRegisteredMachineWide)
            sb.AppendLine("RESULT: Machine-wide registration exists. Context menu should appear when you right-click a .pdf file.");
        else
            sb.AppendLine("RESULT: NO registration found. Run 'PDFToolkit --register-context-menu' as admin, or use Settings > Windows Context Menu.");

        sb.AppendLine();
        sb.AppendLine("Windows 11 note: Legacy verb registrations appear in the 'Show more options' (Shift+F10) menu.");
        sb.AppendLine("To appear in the modern Windows 11 context menu, a COM Shell Extension would be required.");

        return sb.ToString();
    }

    /// <summary>
    /// Appends one hive's section. An early return stops it at the first missing level, either the
    /// parent key or its shell subkey. Each menu item is listed with its label, its command and
    /// whether that command passes the quoted file argument.
    /// </summary>
    private static void CheckRegistryPath(StringBuilder sb, string hive, string path, RegistryKey root)
    {
        sb.AppendLine($"--- {hive}: {path} ---");

        using var key = root.OpenSubKey(path);
        if (key == null)
        {
            sb.AppendLine("  ✖ Key does NOT exist");
            return;
        }

        sb.AppendLine("  ✓ Registry key exists");

        // Check MUIVerb
        var verb = key.GetValue("MUIVerb") as string;
        sb.AppendLine($"  MUIVerb: {verb ?? "(null)"}");

        // Check SubCommands
        var sub = key.GetValue("SubCommands") as string;
        sb.AppendLine($"  SubCommands: '{sub}'");

        // Check Icon
        var icon = key.GetValue("Icon") as string;
        // The icon is only checked for existence on disk; an empty or absent value counts as not
        // set.
        if (string.IsNullOrEmpty(icon)) sb.AppendLine("  Icon: (not set)");
        else if (File.Exists(icon)) sb.AppendLine($"  ✓ Icon path valid");
        else sb.AppendLine($"  ✖ Icon path invalid: {icon}");

        // Check sub-items
        using var shellKey = key.OpenSubKey("shell");
        if (shellKey == null) { sb.AppendLine("  ✖ No 'shell' subkey (no menu items)"); return; }

        var itemNames = shellKey.GetSubKeyNames();
        sb.AppendLine($"  Menu items: {itemNames.Length}");

        foreach (var name in itemNames)
        {
            using var itemKey = shellKey.OpenSubKey(name);
            var label = itemKey?.GetValue("MUIVerb") as string ?? "(no label)";
            using var cmdKey = itemKey?.OpenSubKey("command");
            var cmd = cmdKey?.GetValue("") as string ?? "(no command)";
            // Only the quoted form "%1" counts, so an unquoted %1 is reported as missing.
            var hasFileParam = cmd?.Contains("\"%1\"") == true;
            sb.AppendLine($"    {name}: \"{label}\" -> {(hasFileParam ? "✓ file param OK" : "✖ missing %1")}");
            sb.AppendLine($"      Command: {cmd}");
        }
    }

    private static string GetExecutablePath()
    {
        // A path ending in .dll is rewritten to .exe; for example ...\PDFToolkit.dll becomes
        // ...\PDFToolkit.exe.
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrEmpty(exePath) && exePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            exePath = exePath.Replace(".dll", ".exe", StringComparison.OrdinalIgnoreCase);
        // If the main module has no file name, the process path and then the bare file name are
        // used, so the result is never null.
        return exePath ?? Environment.ProcessPath ?? "PDFToolkit.exe";
    }

    private static bool IsRunningElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // Membership in the Administrator role decides elevation, and any failure in the check
            // counts as not elevated.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    private static void NotifyShellRefresh()
    {
        // Any exception from the native call is swallowed, so a failed notification never breaks
        // Register or Unregister.
        try { SHChangeNotify(0x08000000, 0, 0, 0); } catch { }
    }
}
