// Stand-in for MaterialDesignThemes.Wpf.HintAssist: the attached Hint property only (no placeholder drawing).
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null));

    public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

    public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
}
