/*
 * Dialog for defining a tag from a text selection. The search text starts as the selected text,
 * and a page region is picked from every PageRegion value. The selection rectangle is kept so the
 * caller can read it along with the tag name, search text and region after Create returns true.
 */
using System;
using System.Windows;
using PDFToolkit.Models;
using PDFToolkit.Services.Localization;

namespace PDFToolkit.Views;

public partial class TextSelectionDialog : Window
{
    /// <summary>
    /// These properties read the controls live and trim on every access.
    /// </summary>
    public string TagName => TagNameTextBox.Text.Trim();
    public string SearchText => SearchTextBox.Text.Trim();
    /// <summary>
    /// The first region is preselected, so this cast has an item unless the user clears the
    /// selection.
    /// </summary>
    public PageRegion SelectedRegion => (PageRegion)RegionComboBox.SelectedItem;
    public double X1 { get; }
    public double Y1 { get; }
    public double X2 { get; }
    public double Y2 { get; }

    public TextSelectionDialog(string selectedText, double x1, double y1, double x2, double y2)
    {
        InitializeComponent();
        PreviewTextBlock.Text = selectedText;
        SearchTextBox.Text    = selectedText;

        // Populate region options
        RegionComboBox.ItemsSource    = Enum.GetValues(typeof(PageRegion));
        RegionComboBox.SelectedIndex  = 0;

        TagNameTextBox.Focus();

        // The coordinates are stored unchanged; the dialog only carries them through to the
        // caller.
        X1 = x1;
        Y1 = y1;
        X2 = x2;
        Y2 = y2;
    }

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // TagName is already trimmed, so a name of only spaces is rejected and the dialog stays
        // open.
        if (!string.IsNullOrWhiteSpace(TagName))
        {
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }
        else
        {
            AppMessage.Show("Please enter a tag name.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
