/*
 * Code-behind for the watermark window. It creates its own WatermarkViewModel as the DataContext
 * and forwards view events to it: preview-area size and DPI, dropped files, and clicks on the drop
 * zones.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PDFToolkit.Views.Splitter
{
    public partial class WatermarkWindow : Window
    {
        public ViewModels.WatermarkViewModel ViewModel { get; }

        public WatermarkWindow()
        {
            InitializeComponent();
            ViewModel   = new ViewModels.WatermarkViewModel();
            DataContext = ViewModel;
        }

        private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The DPI scale is refreshed on every resize, even when the size change is too small
            // to trigger a new preview.
            ViewModel.DpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;

            double w = PreviewHost.ActualWidth;
            double h = PreviewHost.ActualHeight;
            // Changes of 20 units or less are ignored to limit preview renders. For example, a
            // width change from 600 to 615 does nothing, while 600 to 625 stores both dimensions
            // and schedules a preview.
            if (Math.Abs(w - ViewModel.PreviewAreaWidth) > 20 ||
                Math.Abs(h - ViewModel.PreviewAreaHeight) > 20)
            {
                ViewModel.PreviewAreaWidth  = w;
                ViewModel.PreviewAreaHeight = h;
                ViewModel.SchedulePreview();
            }
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Drops that carry no file list are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
            // Extensions are lowercased before matching, so ".PNG" counts as an image. Only the
            // first image in drop order is loaded, and the full list, images included, still goes
            // to AddFiles.
            var imgs = files
                .Where(f => new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" }
                    .Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()))
                .ToList();
            if (imgs.Count > 0) ViewModel.LoadImage(imgs[0]);
            ViewModel.AddFiles(files);
        }
        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking the event handled during the preview phase shows the copy cursor for any
            // file drop, whatever the file type.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                        ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// The zone clicks run the view model's commands with a null parameter.
        /// </summary>
        private void DropZone_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => ViewModel.BrowseFilesCommand.Execute(null);

        private void ImageZone_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => ViewModel.ChooseImageCommand.Execute(null);
    }
}
