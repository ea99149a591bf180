using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace PDFToolkit.Services.Localization;

/// <summary>
/// Adds right-to-left layout, the Arabic font and translated text to every window when the
/// interface runs in Arabic. Nothing is hooked in any other language.
/// </summary>
public static class LocalizationHook
{
    private static readonly DependencyPropertyDescriptor TextDesc =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    private static readonly DependencyPropertyDescriptor RunDesc =
        DependencyPropertyDescriptor.FromProperty(Run.TextProperty, typeof(Run));

    private static readonly DependencyPropertyDescriptor ContentDesc =
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

    private static readonly DependencyPropertyDescriptor HeaderDesc =
        DependencyPropertyDescriptor.FromProperty(HeaderedContentControl.HeaderProperty, typeof(HeaderedContentControl));

    private static readonly DependencyPropertyDescriptor TitleDesc =
        DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window));

    private static readonly DependencyPropertyDescriptor ToolTipDesc =
        DependencyPropertyDescriptor.FromProperty(FrameworkElement.ToolTipProperty, typeof(FrameworkElement));

    private static readonly DependencyPropertyDescriptor DropDownDesc =
        DependencyPropertyDescriptor.FromProperty(ComboBox.IsDropDownOpenProperty, typeof(ComboBox));

    /// <summary>
    /// Marks elements and windows already processed, so repeated walks and repeated size changes
    /// never hook the same element twice.
    /// </summary>
    private static readonly DependencyProperty VisitedProperty =
        DependencyProperty.RegisterAttached("Visited", typeof(bool), typeof(LocalizationHook), new PropertyMetadata(false));

    // Cleanup tokens per window so we don't leak subscriptions on closed windows.
    private static readonly Dictionary<Window, List<System.Action>> _cleanups = new();

    public static FontFamily ArabicFont { get; private set; } = new("Segoe UI");

    /// <summary>Left-to-right marks placed around number-like text.</summary>
    private const string LrmBefore = "\u200E";
    private const string LrmAfter = "\u200E";

    public static void Register()
    {
        // Class handlers are registered once per process, and only for Arabic, so English windows
        // keep their default layout and font.
        if (!Loc.IsArabic) return;

        ArabicFont = new FontFamily(new System.Uri("pack://application:,,,/PDFToolkit;component/"), "./Resources/Fonts/#IBM Plex Sans Arabic, Segoe UI");

        // SizeChanged can fire before Loaded, so windows are flipped on whichever event comes
        // first. The Visited flag makes the second call do nothing.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, _) => SetUpWindow(s as Window)), handledEventsToo: true);

        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => OnWindowLoaded(s as Window)), handledEventsToo: true);
    }

    private static void SetUpWindow(Window? w)
    {
        // The Visited flag makes this run once per window, even though it is reached from both
        // SizeChanged and Loaded.
        if (w == null || (bool)w.GetValue(VisitedProperty)) return;
        w.SetValue(VisitedProperty, true);

        w.FlowDirection = FlowDirection.RightToLeft;
        // Only the default UI fonts are swapped for the Arabic font; a window that sets a
        // different font keeps it.
        if (IsUiFont(w.FontFamily)) w.FontFamily = ArabicFont;

        Translate(w, Window.TitleProperty, w.Title);
        // Title changes made later are translated too. The subscription is removed through Cleanup
        // when the window closes.
        Listen(w, TitleDesc, w, (_, _) => Translate(w, Window.TitleProperty, w.Title));

        w.Closed += (_, _) => Cleanup(w);
    }

    // Re-walk a window's visual tree after it loads.  Stock WPF controls
    // (DataGrid column headers, calendar, context menus, templated text) are only fully
    // instantiated in the visual tree *after* the Loaded event.  VisitedProperty keeps this idempotent.
    // Throttled so it doesn't run on every pixel of window resize.
    private static void OnWindowLoaded(Window? w)
    {
        if (w == null) return;
        SetUpWindow(w);
        Walk(w, w);

        // These are captured per window. pending allows one queued walk at a time, and last spaces
        // walks at least 250 ms apart.
        bool pending = false;
        DateTime last = DateTime.MinValue;
        System.EventHandler onLayoutUpdated = (_, _) =>
        {
            if (pending) return;
            pending = true;
            // Example: if the last walk ended 100 ms ago, the wait is 150 ms; after 250 ms or more
            // it is 0, and the walk runs at Background priority.
            var wait = System.Math.Max(0, 250 - (DateTime.Now - last).TotalMilliseconds);
            var t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, w.Dispatcher)
            { Interval = System.TimeSpan.FromMilliseconds(wait) };
            // The window may close before the timer fires, so the walk is skipped once the window
            // is no longer loaded.
            t.Tick += (_, _) => { t.Stop(); pending = false; last = DateTime.Now; if (w.IsLoaded) Walk(w, w); };
            t.Start();
        };
        w.LayoutUpdated += onLayoutUpdated;
        AddCleanup(w, () => w.LayoutUpdated -= onLayoutUpdated);
    }

    private static void Walk(DependencyObject root, Window owner)
    {
        // Visual tree errors are swallowed so that one bad element cannot stop translation of the
        // rest of the window.
        try
        {
            Visit(root, owner);
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++) Walk(VisualTreeHelper.GetChild(root, i), owner);
        }
        catch { }
    }

    private static void Visit(DependencyObject d, Window owner)
    {
        // Only FrameworkElements are hooked, but Walk still descends through the children of other
        // visuals.
        if (d is not FrameworkElement fe || (bool)fe.GetValue(VisitedProperty)) return;
        fe.SetValue(VisitedProperty, true);

        switch (fe)
        {
            case TextBlock tb: HookTextBlock(tb, owner); break;
            case PackIcon icon: KeepIcon(icon); break;
            // Images keep left-to-right so they are not mirrored.
            case System.Windows.Controls.Image img: img.FlowDirection = FlowDirection.LeftToRight; break;
            case Canvas cv: KeepDrawingArea(cv); break;
            case TextBox tbx: HookTextBox(tbx); break;
            case ContentControl cc: HookContent(cc, owner); break;
        }

        // ComboBox popup content is always delay-materialized (DataTemplate / ItemsPanelTemplate),
        // so it only exists after the combo's first open.  The LayoutUpdated walk can also miss
        // popups opened AFTER the page settled (e.g. shell ComboBoxes), and Walk is throttled to
        // 250 ms — so re-walking right here would still leave the popup in LTR.  Catch the open
        // and walk the popup content the instant the Popup actually connects.
        if (fe is ComboBox combo)
        {
            Listen(owner, DropDownDesc, combo, (_, _) =>
            {
                if (!combo.IsDropDownOpen) return;
                // Loaded priority lets the popup template be applied before PART_Popup is looked
                // up.
                combo.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (System.Action)(() =>
                {
                    if (combo.Template?.FindName("PART_Popup", combo) is Popup popup && popup.Child != null)
                    {
                        popup.Child.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.RightToLeft);
                        Walk(popup.Child, owner);
                    }
                }));
            });
        }

        // Translate hint/tooltip text for any text-bearing element.  Input controls
        // (ComboBox/TextBox/PasswordBox) aren't TextBlocks, so they fall through to here.
        if (fe is ComboBox or PasswordBox or TextBox) TranslateHint(fe);
        // The current tooltip is translated now, and the listener below catches tooltips assigned
        // later.
        if (fe.ToolTip is string tip) Translate(fe, FrameworkElement.ToolTipProperty, tip);
        Listen(owner, ToolTipDesc, fe, (_, _) => { if (fe.ToolTip is string t) Translate(fe, FrameworkElement.ToolTipProperty, t); });

        // Controls that set the default UI font locally don't inherit the window's font, and that
        // font lacks Arabic glyphs — so render them in our Arabic font.  Icon fonts and other
        // explicit fonts (e.g. Consolas log views) are left alone.
        if (fe is Control ctrl && IsUiFont(ctrl.FontFamily) && ctrl.ReadLocalValue(Control.FontFamilyProperty) != DependencyProperty.UnsetValue)
            ctrl.FontFamily = ArabicFont;
    }

    private static void HookTextBlock(TextBlock tb, Window owner)
    {
        if (IsUiFont(tb.FontFamily) && tb.ReadLocalValue(TextBlock.FontFamilyProperty) != DependencyProperty.UnsetValue)
            tb.FontFamily = ArabicFont;
        // Icon-font glyphs are not text, so they are never translated or wrapped.
        if (IsIconFont(tb.FontFamily)) return;

        var runs = tb.Inlines.OfType<Run>().ToList();
        // A whole-TextBlock Binding is tracked by the TextProperty descriptor hook instead —
        // touching .Text here would clobber the binding.
        if (tb.Inlines.Count == 0 || (tb.Inlines.Count == 1 && runs.Count == 1 && !BindingIsOn(runs[0], Run.TextProperty)))
        {
            Translate(tb, TextBlock.TextProperty, tb.Text);
            Listen(owner, TextDesc, tb, (_, _) => Translate(tb, TextBlock.TextProperty, tb.Text));
            return;
        }
        foreach (var run in runs) HookRun(run, owner);
        // Runs inside hyperlinks are nested one level deeper, so they are reached separately.
        foreach (var link in tb.Inlines.OfType<Hyperlink>())
            foreach (var run in link.Inlines.OfType<Run>()) HookRun(run, owner);
    }

    private static void HookRun(Run r, Window owner)
    {
        Translate(r, Run.TextProperty, r.Text);
        Listen(owner, RunDesc, r, (_, _) => Translate(r, Run.TextProperty, r.Text));
    }

    private static void HookContent(ContentControl cc, Window owner)
    {
        if (cc.Content is string s) Translate(cc, ContentControl.ContentProperty, s);
        Listen(owner, ContentDesc, cc, (_, _) =>
        {
            if (cc.Content is string t) Translate(cc, ContentControl.ContentProperty, t);
        });

        if (cc is HeaderedContentControl hc)
        {
            if (hc.Header is string s2) Translate(hc, HeaderedContentControl.HeaderProperty, s2);
            Listen(owner, HeaderDesc, hc, (_, _) =>
            {
                if (hc.Header is string t) Translate(hc, HeaderedContentControl.HeaderProperty, t);
            });
        }
    }

    // Code editors / log viewers stay left-to-right and unchanged (content is not UI text).
    private static void HookTextBox(TextBox box)
    {
        // Consolas marks log and code views; their content stays left-to-right and is never
        // translated.
        if (box.FontFamily.Source.Contains("Consolas", System.StringComparison.OrdinalIgnoreCase))
        {
            box.FlowDirection = FlowDirection.LeftToRight;
            return;
        }
        if (IsUiFont(box.FontFamily) && box.ReadLocalValue(Control.FontFamilyProperty) != DependencyProperty.UnsetValue)
            box.FontFamily = ArabicFont;
    }

    private static void TranslateHint(FrameworkElement e)
    {
        if (HintAssist.GetHint(e) is string hint)
        {
            var tr = Loc.Find(hint);
            // A hint with no translation is left as it is.
            if (tr != null) HintAssist.SetHint(e, tr);
        }
    }

    private static void Translate(DependencyObject d, DependencyProperty p, string text)
    {
        // Null or empty text is skipped before the lookup.
        if (string.IsNullOrEmpty(text)) return;
        var tr = Loc.Find(text);
        if (tr != null && tr != text)
        {
            // SetCurrentValue keeps existing bindings and styles, whereas a local value would
            // replace them.
            d.SetCurrentValue(p, tr);
            return;
        }
        // Untranslatable number/symbol-only strings sit near punctuation with weak bidi
        // (e.g. "65.6%," rendered in an RTL flow).  Wrap them in left-to-right marks.
        if (NumberLike(text)) d.SetCurrentValue(p, LrmBefore + text + LrmAfter);
    }

    private static bool NumberLike(string s)
    {
        // Text that already starts with the mark is not wrapped again, so repeated change events
        // cannot keep nesting marks. Strings over 40 characters are treated as prose.
        if (s.StartsWith(LrmBefore, System.StringComparison.Ordinal) || s.Length > 40) return false;
        bool hasNum = false, hasSymbol = false;
        foreach (char c in s)
        {
            if (char.IsLetter(c)) return false;
            if (char.IsDigit(c)) hasNum = true;
            else if ("%°×:/-+–.,·()[]".IndexOf(c) >= 0) hasSymbol = true;
        }
        // Text needs both a digit and a listed symbol: "65.6%" qualifies, while "2024" and "%" do
        // not.
        return hasNum && hasSymbol;
    }

    private static bool BindingIsOn(DependencyObject d, DependencyProperty p)
        => System.Windows.Data.BindingOperations.IsDataBound(d, p);

    private static void Listen(Window owner, DependencyPropertyDescriptor desc, object target, System.EventHandler handler)
    {
        desc.AddValueChanged(target, handler);
        System.Action remove = () => desc.RemoveValueChanged(target, handler);
        AddCleanup(owner, remove);
        // An element taken out of the window drops its subscription and cleanup at once, and is
        // marked unvisited, so the next walk hooks it again if it comes back.
        RoutedEventHandler? unloaded = null;
        unloaded = (_, _) =>
        {
            if (target is FrameworkElement fe) fe.Unloaded -= unloaded;
            if (target is FrameworkContentElement fce) fce.Unloaded -= unloaded;
            remove();
            if (_cleanups.TryGetValue(owner, out var list)) list.Remove(remove);
            ((DependencyObject)target).ClearValue(VisitedProperty);
        };
        if (target is FrameworkElement e) e.Unloaded += unloaded;
        if (target is FrameworkContentElement ce) ce.Unloaded += unloaded;
    }

    private static void AddCleanup(Window w, System.Action a)
    {
        // The list is created the first time a window adds a cleanup action.
        if (!_cleanups.TryGetValue(w, out var list)) _cleanups[w] = list = new List<System.Action>();
        list.Add(a);
    }

    private static void Cleanup(Window w)
    {
        if (!_cleanups.TryGetValue(w, out var list)) return;
        // The window entry is removed before the actions run. One failing unsubscribe is swallowed
        // and does not block the rest.
        _cleanups.Remove(w);
        foreach (var a in list) { try { a(); } catch { } }
    }

    private static void KeepIcon(PackIcon icon)
    {
        string kind = icon.Kind.ToString();
        // Chevron/Arrow/Page*/Undo/Redo/Skip* glyph meanings ("next/forward/redo") invert in RTL —
        // wizard Next buttons, calendar nav, title-bar nav, tooltip caret make them look backwards.
        bool directional = kind.Contains("Chevron") || kind.Contains("Arrow") || kind.StartsWith("Page")
                           || kind.Contains("Undo") || kind.Contains("Redo") || kind.Contains("Skip")
                           || kind.StartsWith("Menu") || kind.Contains("Logout");
        // Directional icons keep the inherited right-to-left so they mirror. All other icons are
        // pinned left-to-right.
        if (!directional) icon.FlowDirection = FlowDirection.LeftToRight;
    }

    private static void KeepDrawingArea(Canvas cv)
    {
        cv.FlowDirection = FlowDirection.LeftToRight;
        // A parent panel that also holds an image or another canvas is pinned left-to-right as
        // well, so drawn overlays stay aligned with what they cover.
        if (VisualTreeHelper.GetParent(cv) is Panel p && p.Children.OfType<UIElement>()
            .Any(x => x is System.Windows.Controls.Image || (x is Canvas && x != cv)))
            p.FlowDirection = FlowDirection.LeftToRight;
    }

    private static bool IsUiFont(FontFamily? f)
    {
        var s = f?.Source ?? "";
        // Segoe UI Symbol and Emoji are excluded because they carry glyphs, not Arabic-capable
        // text.
        return (s.StartsWith("Segoe UI", System.StringComparison.OrdinalIgnoreCase)
                && !s.Contains("Symbol") && !s.Contains("Emoji"))
               || s.Contains("Roboto", System.StringComparison.OrdinalIgnoreCase);
    }
    private static bool IsIconFont(FontFamily? f)
    {
        var s = f?.Source ?? "";
        return s.Contains("MDL2", System.StringComparison.OrdinalIgnoreCase)
               || s.Contains("Fluent Icons", System.StringComparison.OrdinalIgnoreCase)
               || s.Contains("Symbol", System.StringComparison.OrdinalIgnoreCase);
    }
}
