/*
 * A WPF content control that turns drags on named template thumbs into bubbling routed events, so
 * an ancestor element can resize or rotate the hosted content. OnApplyTemplate looks up to eight
 * resize thumbs and one rotate thumb. Each drag step raises Resize or Rotate with the drag
 * offsets, and the end of a drag raises the matching Completed event. IsSelected is a dependency
 * property defaulting to false that the code here only stores.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PDFToolkit.Views.Splitter
{
    public class SignatureControl : ContentControl
    {
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool),
                typeof(SignatureControl), new PropertyMetadata(false));

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// Bubbling lets one handler on a container serve every SignatureControl inside it.
        /// </summary>
        public static readonly RoutedEvent ResizeEvent =
            EventManager.RegisterRoutedEvent(nameof(Resize), RoutingStrategy.Bubble,
                typeof(ResizeEventHandler), typeof(SignatureControl));

        public static readonly RoutedEvent ResizeCompletedEvent =
            EventManager.RegisterRoutedEvent(nameof(ResizeCompleted), RoutingStrategy.Bubble,
                typeof(ResizeEventHandler), typeof(SignatureControl));

        public static readonly RoutedEvent RotateEvent =
            EventManager.RegisterRoutedEvent(nameof(Rotate), RoutingStrategy.Bubble,
                typeof(RotateEventHandler), typeof(SignatureControl));

        public static readonly RoutedEvent RotateCompletedEvent =
            EventManager.RegisterRoutedEvent(nameof(RotateCompleted), RoutingStrategy.Bubble,
                typeof(RotateEventHandler), typeof(SignatureControl));

        public event ResizeEventHandler Resize { add => AddHandler(ResizeEvent, value); remove => RemoveHandler(ResizeEvent, value); }
        public event ResizeEventHandler ResizeCompleted { add => AddHandler(ResizeCompletedEvent, value); remove => RemoveHandler(ResizeCompletedEvent, value); }
        public event RotateEventHandler Rotate { add => AddHandler(RotateEvent, value); remove => RemoveHandler(RotateEvent, value); }
        public event RotateEventHandler RotateCompleted { add => AddHandler(RotateCompletedEvent, value); remove => RemoveHandler(RotateCompletedEvent, value); }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Looks up ResizeThumb0 through ResizeThumb7; a missing or non-Thumb part is skipped,
            // so a template may supply any subset.
            for (int i = 0; i <= 7; i++)
            {
                if (GetTemplateChild($"ResizeThumb{i}") is Thumb thumb)
                {
                    // Copies the loop variable so each handler reports its own index; capturing i
                    // would make every handler see 8, its value after the loop.
                    int idx = i;
                    thumb.DragDelta += (_, e) => RaiseEvent(new ResizeEventArgs(ResizeEvent, idx, e.HorizontalChange, e.VerticalChange));
                    // Completion always carries zero deltas, so listeners learn only which handle
                    // was released.
                    thumb.DragCompleted += (_, _) => RaiseEvent(new ResizeEventArgs(ResizeCompletedEvent, idx, 0, 0));
                }
            }

            if (GetTemplateChild("RotateThumb") is Thumb rotThumb)
            {
                // Only the horizontal drag change is passed on for rotation; vertical movement is
                // dropped.
                rotThumb.DragDelta += (_, e) => RaiseEvent(new RotateEventArgs(RotateEvent, e.HorizontalChange));
                rotThumb.DragCompleted += (_, _) => RaiseEvent(new RotateEventArgs(RotateCompletedEvent, 0));
            }
        }
    }

    /// <summary>
    /// HandleIndex matches the thumb name's suffix (0–7), and DeltaX/DeltaY are the thumb's
    /// reported drag change.
    /// </summary>
    public class ResizeEventArgs : RoutedEventArgs { public int HandleIndex { get; } public double DeltaX { get; } public double DeltaY { get; } public ResizeEventArgs(RoutedEvent evt, int idx, double dx, double dy) : base(evt) { HandleIndex = idx; DeltaX = dx; DeltaY = dy; } }
    public class RotateEventArgs : RoutedEventArgs { public double DeltaX { get; } public RotateEventArgs(RoutedEvent evt, double dx) : base(evt) { DeltaX = dx; } }
}
