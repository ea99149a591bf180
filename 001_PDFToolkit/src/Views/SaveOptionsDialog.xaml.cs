using System.Windows;

namespace PDFToolkit.Views;

public partial class SaveOptionsDialog : Window
{
    public SaveOptionsDialog()
    {
        InitializeComponent();
        OverwriteRadio.IsChecked = true;

        // If a caller set Title without Heading, mirror it to the dialog's
        // visible "header" pill so both surfaces stay in sync.
        Loaded += (_, _) =>
        {
            // Heading is non-null only after a caller assigns it, so this runs only when no
            // Heading was given. HeadingText then shows whatever Title is at load time.
            if (!string.IsNullOrEmpty(Title) && Heading is null)
                HeadingText.Text = Title;
        };
    }

    /// <summary>
    /// Header pill text override. Defaults to the Title-bar text.
    /// </summary>
    public string? Heading
    {
        get => _heading;
        set
        {
            _heading = value;
            // A null assignment leaves the current header text in place; it does not reset it.
            if (value is not null) HeadingText.Text = value;
        }
    }

    private string? _heading;

    /// <summary>
    /// These properties are write-only pass-throughs to the XAML text blocks. Null clears that
    /// text.
    /// </summary>
    public string? Subtitle
    {
        set => SubtitleText.Text = value;
    }

    public string? NewFileLabel
    {
        set => NewFileTitle.Text = value;
    }

    public string? NewFileDescription
    {
        set => NewFileHint.Text = value;
    }

    public string? OverwriteLabel
    {
        set => OverwriteTitle.Text = value;
    }

    public string? OverwriteDescription
    {
        set => OverwriteHint.Text = value;
    }

    public string? ConfirmText
    {
        set => OkText.Text = value;
    }

    /// <summary>
    /// When true, the "save as new file" body radio is selected by default;
    /// when false (the default), the "overwrite original" body radio is selected.
    /// </summary>
    public bool PreferNewFile
    {
        set
        {
            // Both radios are set explicitly, because the constructor has already checked
            // OverwriteRadio.
            SaveAsRadio.IsChecked = value;
            OverwriteRadio.IsChecked = !value;
        }
    }

    /// <summary>
    /// True when the user has chosen "overwrite original"; false when saving to
    /// a new file. Read this after the dialog returns DialogResult == true.
    /// </summary>
    public bool OverwriteOriginal => OverwriteRadio.IsChecked == true;

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
