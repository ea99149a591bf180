/*
 * Displays a tool's name, icon kind and tagline as a header control. Each value is a string
 * dependency property, so it can be set or bound from XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace PDFToolkit.Views.Controls
{
    /// <summary>
    /// Header shared by every tool window: tool name, icon kind and tagline,
    /// exposed as dependency properties for reuse.
    /// </summary>
    public partial class ToolHeaderControl : UserControl
    {
        public ToolHeaderControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An empty-string default means an unset header shows blank text rather than a null value.
        /// </summary>
        public static readonly DependencyProperty ToolNameProperty =
            DependencyProperty.Register(nameof(ToolName), typeof(string), typeof(ToolHeaderControl),
                new PropertyMetadata(""));

        public static readonly DependencyProperty ToolIconKindProperty =
            DependencyProperty.Register(nameof(ToolIconKind), typeof(string), typeof(ToolHeaderControl),
                new PropertyMetadata(""));

        public static readonly DependencyProperty ToolTaglineProperty =
            DependencyProperty.Register(nameof(ToolTagline), typeof(string), typeof(ToolHeaderControl),
                new PropertyMetadata(""));

        /// <summary>
        /// XAML bindings set the dependency property directly and skip these wrappers. Any logic
        /// added to these accessors would not run for bound values.
        /// </summary>
        public string ToolName
        {
            get => (string)GetValue(ToolNameProperty);
            set => SetValue(ToolNameProperty, value);
        }

        public string ToolIconKind
        {
            get => (string)GetValue(ToolIconKindProperty);
            set => SetValue(ToolIconKindProperty, value);
        }

        public string ToolTagline
        {
            get => (string)GetValue(ToolTaglineProperty);
            set => SetValue(ToolTaglineProperty, value);
        }
    }
}
