// Stand-in for MaterialDesignThemes.Wpf.PackIconKind: only the kinds PDF Toolkit names in code and XAML.
namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    ArrowRight,
    Check,
    CheckCircle,
    CheckCircleOutline,
    ContentCopy,
    Download,
    EyeOffOutline,
    EyeOutline,
    FileImageMultiple,
    FilePdfBox,
    MonitorLockOutline,
    Plus,
    RocketLaunch,
    ShieldAlert,
    ShieldCheck,
    ShieldHalfFull,
    ShieldOff,
    ShieldRefresh,
    ShieldRemove,
    Update,
    WebOff
}
