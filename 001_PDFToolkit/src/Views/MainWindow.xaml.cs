/*
 * Connects the main window to its MainViewModel once loaded, copying the shared license state into
 * it and showing a license indicator kept current through the license's change event. It also
 * keeps the log list scrolled to the newest entry. Dropped files go to the view model, and closing
 * saves settings and shows a Home window again if one exists.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // The wiring waits for Loaded so DataContext is set; without a MainViewModel nothing is
        // hooked up.
        Loaded += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
            {
                var license = App.License;
                vm.IsActivated = license.IsActivated;
                vm.IsTrial = license.IsTrial;
                vm.TrialRemaining = license.TrialRemaining;

                ShowLicense();
                license.LicenseStateChanged += OnLicenseChanged;
                // Unsubscribing on Closed stops the license object from calling back into a closed
                // window.
                Closed += (_, _) => license.LicenseStateChanged -= OnLicenseChanged;

                vm.LogMessages.CollectionChanged += (_, args) =>
                {
                    // Only additions scroll the list; removals and resets leave the view where it
                    // is.
                    if (args.Action == NotifyCollectionChangedAction.Add && LogList.Items.Count > 0)
                        LogList.ScrollIntoView(LogList.Items[^1]);
                };

                if (LogList.Items.Count > 0) LogList.ScrollIntoView(LogList.Items[^1]);
            }
        };
    }

    /// <summary>
    /// BeginInvoke runs ShowLicense on this window's dispatcher thread, whichever thread raised the
    /// event.
    /// </summary>
    private void OnLicenseChanged() => Dispatcher.BeginInvoke(new Action(ShowLicense));

    private void ShowLicense()
    {
        var view = Services.LicensePresenter.Describe(App.License);
        // BrushConverter turns the presenter's colour string into a brush for the status dot.
        LicDot.Fill = (Brush?)new BrushConverter().ConvertFromString(view.Color);
        LicText.Text = view.Label;
        if (DataContext is MainViewModel vm)
        {
            vm.IsActivated = App.License.IsActivated;
            vm.IsTrial = App.License.IsTrial;
        }
    }

    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (DataContext is MainViewModel vm) vm.HandleDroppedFiles(files);
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.SaveSettings();
        base.OnClosing(e);

        // Home is how the person gets back to the app's other tools, so bring it back.
        var home = Application.Current.Windows.OfType<HomeWindow>().FirstOrDefault();
        home?.Show();
    }
}
