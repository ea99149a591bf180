/*
 * Builds one in-memory page list from one or more PDFs and lets the user reorder, rotate, delete,
 * duplicate, blank-insert and extract pages before writing a single output file through the
 * organizer service. Every edit goes through Pages, whose change handler renumbers positions,
 * recounts each file's pages in use and raises the derived properties. Edits that can be undone
 * call PushUndo first, which stores a snapshot of page references and rotations. Thumbnails come
 * from a background loop fed by a locked queue and a semaphore. The preview renders larger
 * bitmaps, and a version counter throws away results that are out of date.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Utils;

namespace PDFToolkit.ViewModels;

/// <summary>
/// PDF Organizer — merge several PDFs, then reorder, rotate, delete, duplicate or extract
/// pages. All edits stay in memory until the user saves once.
/// </summary>
public partial class OrganizerViewModel : ObservableObject, IFileDropTarget
{
    // ---------------------------------------------------------------------
    // State
    // ---------------------------------------------------------------------
    public ObservableCollection<OrganizerFile> Files { get; } = new();
    public ObservableCollection<OrganizerPage> Pages { get; } = new();

    private readonly PdfOrganizerService _service = new();
    private readonly Logger _logger = Logger.Instance;

    /// <summary>
    /// Each snapshot keeps the page objects in list order together with their rotation at that
    /// moment, because rotation is changed in place on the shared page objects and would otherwise
    /// be lost.
    /// </summary>
    private readonly Stack<List<(OrganizerPage Page, int Rotation)>> _undo = new();
    private readonly Stack<List<(OrganizerPage Page, int Rotation)>> _redo = new();

    /// <summary>
    /// Cancelled by Shutdown, which ends the thumbnail loop started in the constructor.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Starts at zero and is released once for each page added to the queue, so the loop wakes up
    /// once per queued page.
    /// </summary>
    private readonly SemaphoreSlim _thumbSignal = new(0);

    /// <summary>
    /// Shared between EnqueueThumb and the thumbnail loop, and accessed only under a lock on
    /// itself.
    /// </summary>
    private readonly Queue<OrganizerPage> _thumbQueue = new();

    public double PreviewMaxW { get; set; } = 900;
    public double PreviewMaxH { get; set; } = 700;
    /// <summary>
    /// Index of the last plain or Ctrl click, which is where a Shift range starts; -1 means no
    /// anchor has been set yet.
    /// </summary>
    private int _anchor = -1;

    public double DpiScale { get; set; } = 1;
    /// <summary>
    /// Zoom that fits the preview page into PreviewMaxW × PreviewMaxH, recomputed on every preview
    /// render.
    /// </summary>
    private double _fitZoom = 1;

    [ObservableProperty] private double _thumbSize = 150;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private int _progressValue;
    [ObservableProperty] private string _statusText = "Add one or more PDFs — then drag pages into order, rotate, delete or extract them.";

    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _resultTitle = "";
    [ObservableProperty] private string _resultDetail = "";
    private string? _resultPath;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview))] private OrganizerPage? _previewPage;
    [ObservableProperty] private BitmapSource? _previewImage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZoomText))] private double _previewZoom;
    [ObservableProperty] private double _previewWidth;
    [ObservableProperty] private double _previewHeight;
    [ObservableProperty] private bool _previewRendering;
    /// <summary>
    /// Increased by each preview render request and by ClosePreview, so an older render can see
    /// that it has been replaced and drop its bitmap.
    /// </summary>
    private int _previewVersion;

    public bool HasPreview => PreviewPage != null;
    public string PreviewTitle => PreviewPage == null ? "" : $"Page {PreviewPage.Position} of {Pages.Count}";

    /// <summary>
    /// File colours are chosen by Files.Count modulo 8, so the ninth file gets the first colour
    /// again.
    /// </summary>
    private static readonly string[] Palette =
        ["#6D78F0", "#14B8A6", "#F59E0B", "#EF476F", "#8B5CF6", "#0EA5E9", "#22C55E", "#EC4899"];

    // ---------------------------------------------------------------------
    // Derived properties
    // ---------------------------------------------------------------------
    public bool HasPages => Pages.Count > 0;
    /// <summary>
    /// Counted over every page each time it is read, so RefreshState's notifications re-evaluate it
    /// across the whole list.
    /// </summary>
    public int SelectedCount => Pages.Count(p => p.IsSelected);
    public bool HasSelection => SelectedCount > 0;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Produces, for example, "12 pages from 2 files", or only "1 page" when a single file is open.
    /// </summary>
    public string SummaryText => Pages.Count == 0
        ? ""
        : $"{Pages.Count} page{(Pages.Count == 1 ? "" : "s")}" +
          (Files.Count > 1 ? $" from {Files.Count} files" : "");

    public string SelectionText => SelectedCount == 0
        ? "Click a page to select it · Ctrl / Shift for more"
        : $"{SelectedCount} selected";

    /// <summary>
    /// With two or more files the button shows the merged page count, for example "Merge &amp; save
    /// 30 pages".
    /// </summary>
    public string SaveButtonText => Files.Count <= 1
        ? "Save PDF"
        : $"Merge & save {Pages.Count} pages";

    public OrganizerViewModel()
    {
        // Runs on every insert, remove, move, replace or clear, keeping Position 1-based and
        // contiguous and keeping PagesInUse in step with the list.
        Pages.CollectionChanged += (_, _) =>
        {
            for (int i = 0; i < Pages.Count; i++)
                Pages[i].Position = i + 1;
            foreach (var f in Files)
                f.PagesInUse = Pages.Count(p => ReferenceEquals(p.File, f));
            RefreshState();
        };
        // The task is not awaited; it runs until _life is cancelled.
        ThumbnailLoopAsync(_life.Token);
    }

    /// <summary>
    /// Stops the thumbnail loop. Preview renders are not tied to this token.
    /// </summary>
    public void Shutdown() => _life.Cancel();

    /// <summary>
    /// None of these properties are stored values, so bindings only update when notified here after
    /// a change to the list or to the selection.
    /// </summary>
    private void RefreshState()
    {
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(SaveButtonText));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(PreviewTitle));
    }

    /// <summary>
    /// A dropped file is appended at the end, the same way as one picked in the browse dialog.
    /// </summary>
    void IFileDropTarget.LoadFile(string filePath) => AddFiles(new[] { filePath });

    // ---------------------------------------------------------------------
    // Adding files
    // ---------------------------------------------------------------------
    [RelayCommand]
    private void BrowseFiles()
    {
        var dialog = new OpenFileDialog
        {
            Filter = Loc.T("PDF files (*.pdf)|*.pdf"),
            Multiselect = true,
            Title = Loc.T("Add PDF files")
        };
        // ShowDialog returns a nullable bool, so only an explicit true counts as confirmation.
        if (dialog.ShowDialog() == true)
            AddFiles(dialog.FileNames);
    }

    /// <summary>
    /// Reading every page of every file takes milliseconds even for a large book, so it happens
    /// on the UI thread. Thumbnails are the slow part and arrive separately.
    /// </summary>
    public void AddFiles(IEnumerable<string> paths, int? insertAt = null)
    {
        var failures = new List<string>();
        var added = new List<OrganizerPage>();

        // Paths that are not .pdf or that do not exist are skipped without being reported as
        // failures.
        foreach (var path in paths.Where(p => Path.GetExtension(p).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                                              && File.Exists(p)))
        {
            try
            {
                // A path that is already open reuses its OrganizerFile and bytes, so adding the
                // same file again appends another full set of pages that share one colour and one
                // byte array.
                var existing = Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    // The whole file is held in memory, and the page sizes are read from those
                    // bytes, which is what later renders and the reload after saving depend on.
                    var bytes = File.ReadAllBytes(path);
                    var sizes = PdfOrganizerService.ReadPageSizes(bytes);

                    var brush = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Palette[Files.Count % Palette.Length]));
                    // A frozen brush cannot be changed and can be used from threads other than the
                    // one that created it.
                    brush.Freeze();

                    existing = new OrganizerFile(path, bytes, sizes, brush);
                    Files.Add(existing);
                }

                // Source page numbers are 1-based, while Sizes is indexed from 0.
                for (int i = 0; i < existing.PageCount; i++)
                    added.Add(new OrganizerPage(existing, i + 1, existing.Sizes[i].W, existing.Sizes[i].H));
            }
            catch (iText.Kernel.Exceptions.BadPasswordException)
            {
                // This catch has to come before the general Exception catch, or the password case
                // would never be reached.
                failures.Add(Path.GetFileName(path) + " — password protected (unlock it in Security first)");
            }
            catch (Exception ex)
            {
                failures.Add(Path.GetFileName(path) + " — " + ex.Message);
            }
        }

        if (added.Count > 0)
        {
            // The snapshot is taken before any insert, so one Undo removes every page this call
            // added, across all files.
            PushUndo();
            // A null or out-of-range insertAt falls back to the end or is clamped. For example,
            // insertAt 50 with 10 pages inserts at 10.
            int at = Math.Clamp(insertAt ?? Pages.Count, 0, Pages.Count);
            foreach (var p in added)
                Pages.Insert(at++, p);

            // Pages are queued in list order, so their thumbnails arrive roughly top to bottom.
            foreach (var p in added)
                EnqueueThumb(p);

            HasResult = false;
            StatusText = $"Added {added.Count} page{(added.Count == 1 ? "" : "s")}. Drag to reorder, or select pages and use the toolbar.";
        }

        // Files that failed are reported together in one message after all the others have been
        // added.
        if (failures.Count > 0)
            AppMessage.Show("These files couldn't be added:\n\n" + string.Join("\n", failures),
                            "PDF Organizer", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    [RelayCommand]
    private void RemoveFile(OrganizerFile? file)
    {
        // Ignored while a save is running, so the list cannot change under SaveAsync.
        if (file == null || IsProcessing) return;
        PushUndo();
        // ToList copies the matches first, because removing from Pages while it is being
        // enumerated would throw.
        foreach (var p in Pages.Where(p => ReferenceEquals(p.File, file)).ToList())
            Pages.Remove(p);
        // The file is removed after its pages, so the last PagesInUse recount still sees it.
        Files.Remove(file);
        StatusText = "Removed " + file.Name + ".";
    }

    [RelayCommand]
    private void ClearAll()
    {
        // Does nothing on an empty list, so clearing does not leave an undo step with no effect.
        if (IsProcessing || Pages.Count == 0) return;
        PushUndo();
        Pages.Clear();
        Files.Clear();
        // The preview page would otherwise stay open after it has left the list.
        ClosePreview();
        HasResult = false;
    }

    // ---------------------------------------------------------------------
    // Thumbnails — rendered in the background, one at a time
    // ---------------------------------------------------------------------
    private void EnqueueThumb(OrganizerPage p)
    {
        // Blank pages have no source to render, and a page that already has a thumbnail needs no
        // second render.
        if (p.IsBlank || p.Thumbnail != null) return;
        // The lock protects the queue from the loop, and releasing the semaphore afterwards makes
        // sure the item is already there when the loop wakes.
        lock (_thumbQueue) _thumbQueue.Enqueue(p);
        _thumbSignal.Release();
    }

    private async Task ThumbnailLoopAsync(CancellationToken token)
    {
        // One renderer is created and reused for every thumbnail this loop draws.
        var renderer = new PdfRenderService();

        while (!token.IsCancellationRequested)
        {
            // The token is cancelled only by Shutdown, which is the normal way out of the loop.
            try { await _thumbSignal.WaitAsync(token); }
            catch (OperationCanceledException) { break; }

            OrganizerPage? page;
            // A wake-up can find the queue empty, in which case page is null and the loop goes
            // back to waiting.
            lock (_thumbQueue) page = _thumbQueue.Count > 0 ? _thumbQueue.Dequeue() : null;
            // A page may already have been filled in by a duplicate's render, so it is skipped
            // rather than rendered twice.
            if (page?.File == null || page.Thumbnail != null) continue;

            // Passing the token to Task.Run and to the gate means a shutdown stops a render that
            // has not started yet.
            var bmp = await Task.Run(async () =>
            {
                // The gate is taken inside the background task, so waiting for it never blocks the
                // UI thread.
                await PdfToImageService.RenderGate.WaitAsync(token);
                try
                {
                    int w = (int)page.CardW, h = (int)page.CardH;
                    // The third argument is the card width divided by the page width in inches
                    // (points / 72). For example, a 150-wide card on a 612-point page gives 150 /
                    // 8.5 = 17.6, truncated to 17, with 10 as the minimum.
                    int width = (int)Math.Max(10, w / (page.WidthPts / 72));
                    return renderer.RenderPage(page.File.Bytes, page.SourcePage, width, w, h);
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Thumbnail {page.File.Name} p{page.SourcePage}: {ex.Message}");
                    return null;
                }
                finally { PdfToImageService.RenderGate.Release(); }
            }, token);

            // A failed render returns null and leaves the page without a thumbnail. It is not
            // queued again.
            if (bmp != null)
            {
                // A page can appear twice (a duplicate) — update both copies.
                foreach (var p in Pages.Where(x => ReferenceEquals(x.File, page.File)
                                                   && x.SourcePage == page.SourcePage && x.Thumbnail == null))
                    p.Thumbnail = bmp;
                // The dequeued page may no longer be in Pages, for example after a delete, so it
                // is also set directly for any later undo.
                page.Thumbnail = bmp;
            }
        }
    }

    // ---------------------------------------------------------------------
    // Selection — like a file list: click, Ctrl, Shift
    // ---------------------------------------------------------------------
    public void ClickPage(OrganizerPage page, bool ctrl, bool shift)
    {
        // Every branch uses the clicked page's current index, which is also what the range and the
        // anchor are based on.
        int index = Pages.IndexOf(page);

        // A Shift click with no valid anchor falls through to the Ctrl or plain click branches
        // below.
        if (shift && _anchor >= 0 && _anchor < Pages.Count)
        {
            // Shift alone replaces the selection with the range, while Ctrl+Shift adds the range
            // to it. The anchor is left unchanged, so further Shift clicks keep extending from the
            // same page.
            if (!ctrl) foreach (var p in Pages) p.IsSelected = false;
            // For example, anchor 2 and a click on index 6 select indexes 2 to 6, and a click on
            // index 0 selects 0 to 2.
            int from = Math.Min(_anchor, index), to = Math.Max(_anchor, index);
            for (int i = from; i <= to; i++) Pages[i].IsSelected = true;
        }
        else if (ctrl)
        {
            page.IsSelected = !page.IsSelected;
            _anchor = index;
        }
        else
        {
            // Clicking the only selected page toggles it off, which leaves nothing selected.
            bool wasOnlySelected = page.IsSelected && SelectedCount == 1;
            foreach (var p in Pages) p.IsSelected = false;
            page.IsSelected = !wasOnlySelected;
            _anchor = index;
        }
        RefreshState();
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var p in Pages) p.IsSelected = true;
        RefreshState();
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var p in Pages) p.IsSelected = false;
        RefreshState();
    }

    [RelayCommand]
    private void SelectOddEven(string which)
    {
        // Position is 1-based, so "odd" selects pages 1, 3, 5 and any other value selects the even
        // ones.
        foreach (var p in Pages)
            p.IsSelected = which == "odd" ? p.Position % 2 == 1 : p.Position % 2 == 0;
        RefreshState();
    }

    // ---------------------------------------------------------------------
    // Page actions — each acts on the selection, or on the clicked page
    // ---------------------------------------------------------------------
    private List<OrganizerPage> Targets(OrganizerPage? single)
        => single is null ? Pages.Where(p => p.IsSelected).ToList() : new List<OrganizerPage> { single };

    [RelayCommand]
    private void RotateLeft(OrganizerPage? page) => Rotate(Targets(page), -90);

    [RelayCommand]
    private void RotateRight(OrganizerPage? page) => Rotate(Targets(page), 90);

    /// <summary>
    /// A null page from the command parameter means the action applies to the current selection,
    /// and an empty selection makes every action here return without pushing undo.
    /// </summary>
    private void Rotate(List<OrganizerPage> pages, int by)
    {
        if (pages.Count == 0) return;
        PushUndo();
        foreach (var p in pages)
            p.Rotation = ((p.Rotation + by) % 360 + 360) % 360;
        StatusText = $"Rotated {pages.Count} page{(pages.Count == 1 ? "" : "s")}.";
        // The preview is rendered again only when the page on view was one of those rotated.
        if (PreviewPage != null && pages.Contains(PreviewPage)) _ = RenderPreviewAsync();
    }

    [RelayCommand]
    private void Delete(OrganizerPage? page)
    {
        // The pages are removed one at a time, and each removal renumbers the list through the
        // change handler.
        var pages = Targets(page);
        if (pages.Count == 0) return;
        PushUndo();
        foreach (var p in pages) Pages.Remove(p);
        // The preview is closed when its page is deleted, so it does not keep showing a page that
        // is no longer in the list.
        if (PreviewPage != null && pages.Contains(PreviewPage)) ClosePreview();
        StatusText = $"Removed {pages.Count} page{(pages.Count == 1 ? "" : "s")} · Ctrl+Z to undo.";
    }

    [RelayCommand]
    private void Duplicate(OrganizerPage? page)
    {
        var pages = Targets(page);
        if (pages.Count == 0) return;
        PushUndo();

        // Targets keeps list order for a selection, so the copies go right after the last selected
        // page.
        int at = Pages.IndexOf(pages[^1]) + 1;
        // Only the new copies end up selected, so a second Duplicate copies the copies.
        foreach (var p in Pages) p.IsSelected = false;
        foreach (var p in pages)
        {
            var copy = p.Clone();
            copy.IsSelected = true;
            Pages.Insert(at++, copy);
            // The clone may already carry the original's thumbnail, in which case EnqueueThumb
            // skips it.
            EnqueueThumb(copy);
        }
        StatusText = $"Duplicated {pages.Count} page{(pages.Count == 1 ? "" : "s")}.";
        RefreshState();
    }

    [RelayCommand]
    private void InsertBlank()
    {
        // Copy the size of the last selected page, or of the last page in the list.
        var basePage = Pages.Where(p => p.IsSelected).LastOrDefault() ?? Pages.LastOrDefault();
        // These sizes are used only when the list is empty.
        double w = basePage?.WidthPts ?? 595.28, h = basePage?.HeightPts ?? 841.89;
        // On a page turned by rotation the width and height are swapped, so the blank matches what
        // the user sees.
        if (basePage is { IsTurned: true }) (w, h) = (h, w);

        PushUndo();
        var blank = new OrganizerPage(null, 0, w, h);
        // The blank goes right after the base page, or at the end of an empty list.
        int at = basePage == null ? Pages.Count : Pages.IndexOf(basePage) + 1;
        Pages.Insert(at, blank);
        // Only the new blank is selected, so the next action applies to it.
        foreach (var p in Pages) p.IsSelected = ReferenceEquals(p, blank);
        StatusText = "Blank page inserted.";
        RefreshState();
    }

    [RelayCommand]
    private void Reverse()
    {
        // A single page has no order to reverse, so no undo step is recorded.
        if (Pages.Count < 2) return;
        PushUndo();

        var selected = Pages.Where(p => p.IsSelected).ToList();
        if (selected.Count >= 2)
        {
            // Reverse just the selected pages, keeping their positions.
            var slots = selected.Select(p => Pages.IndexOf(p)).OrderBy(i => i).ToList();
            // The slots are the selected indexes in ascending order, and reversed is the selection
            // in reverse list order. For example, pages B, E, G at indexes 1, 4, 6 become G, E, B
            // in those same slots, and the other pages stay where they are.
            var reversed = selected.AsEnumerable().Reverse().ToList();
            for (int i = 0; i < slots.Count; i++) Pages[slots[i]] = reversed[i];
            StatusText = $"Reversed {selected.Count} selected pages.";
        }
        else
        {
            // With no selection, or only one selected page, the whole list is reversed.
            var whole = Pages.Reverse().ToList();
            Pages.Clear();
            foreach (var p in whole) Pages.Add(p);
            StatusText = "Page order reversed.";
        }
    }

    [RelayCommand]
    private void ResetOrder()
    {
        if (Pages.Count < 2) return;
        PushUndo();

        // The current Files order decides the file order, so a file added later sorts after the
        // earlier ones.
        var fileOrder = Files.ToList();
        // Blanks get int.MaxValue and so go to the end. OrderBy is stable, so blanks and
        // duplicates keep their relative order.
        var ordered = Pages.OrderBy(p => p.IsBlank ? int.MaxValue : fileOrder.IndexOf(p.File!))
                           .ThenBy(p => p.SourcePage).ToList();
        Pages.Clear();
        foreach (var p in ordered)
        {
            p.Rotation = 0;
            Pages.Add(p);
        }
        StatusText = "Back to the original order and rotation.";
    }

    /// <summary>Moves the page(s) being dragged.</summary>
    public void MovePages(OrganizerPage dragged, int insertIndex)
    {
        // Dragging an unselected page moves just that page; a selection moves as a group.
        var moving = dragged.IsSelected
            ? Pages.Where(p => p.IsSelected).ToList()
            : new List<OrganizerPage> { dragged };

        // Counts the moving pages that sit before the drop point, because taking them out shifts
        // that point left. For example, with A B C D E, B and D moving and insertIndex 4 (before
        // E), removedBefore is 2, adjusted is 2, and the result is A C B D E.
        int removedBefore = moving.Count(p => Pages.IndexOf(p) < insertIndex);
        // Clamping keeps the index inside the list once the moving pages are taken out.
        int adjusted = Math.Clamp(insertIndex - removedBefore, 0, Pages.Count - moving.Count);

        // Except keeps the remaining pages in their current order and drops the moving ones.
        var target = Pages.Except(moving).ToList();
        target.InsertRange(adjusted, moving);

        // A drop that changes nothing returns before PushUndo, so no empty undo step is recorded.
        if (target.SequenceEqual(Pages)) return;

        PushUndo();
        // Each Move puts target[i] at index i, so after the loop Pages matches target while
        // keeping the same page objects.
        for (int i = 0; i < target.Count; i++)
        {
            int from = Pages.IndexOf(target[i]);
            if (from != i) Pages.Move(from, i);
        }
        StatusText = moving.Count == 1
            ? $"Moved page to position {moving[0].Position}."
            : $"Moved {moving.Count} pages.";
    }

    // ---------------------------------------------------------------------
    // Undo / redo — snapshots of the page list
    // ---------------------------------------------------------------------
    private List<(OrganizerPage Page, int Rotation)> Snapshot()
        => Pages.Select(p => (p, p.Rotation)).ToList();

    private void PushUndo()
    {
        // Callers push before they change anything, so the snapshot is the state Undo returns to.
        _undo.Push(Snapshot());
        // A stack enumerates newest first. Take(100) keeps the newest 100, Reverse puts them
        // oldest first, and pushing them back leaves the newest on top and drops entry number 101.
        if (_undo.Count > 100)
        {
            var keep = _undo.Take(100).Reverse().ToList();   // drop the oldest entries
            _undo.Clear();
            foreach (var s in keep) _undo.Push(s);
        }
        // A new edit makes any redo history invalid.
        _redo.Clear();
        HasResult = false;
        RefreshState();
    }

    private void Restore(List<(OrganizerPage Page, int Rotation)> state)
    {
        // The snapshot's page objects are put back as they are, which also brings back deleted
        // pages with their thumbnails.
        Pages.Clear();
        foreach (var (page, rotation) in state)
        {
            page.Rotation = rotation;
            page.IsSelected = false;
            Pages.Add(page);
        }
        // Bring back files whose pages are part of the restored state.
        foreach (var f in state.Select(s => s.Page.File).OfType<OrganizerFile>().Distinct())
            if (!Files.Contains(f)) Files.Add(f);
        // Recounted here because the change handler ran while files were still being re-added to
        // Files. Files that have no pages left stay in the list with zero.
        foreach (var f in Files.ToList())
            f.PagesInUse = Pages.Count(p => ReferenceEquals(p.File, f));

        // Pages whose thumbnails never finished rendering are queued again.
        foreach (var p in Pages) EnqueueThumb(p);
        RefreshState();
    }

    [RelayCommand]
    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state goes onto the redo stack before restoring, so Redo can return to it.
        _redo.Push(Snapshot());
        Restore(_undo.Pop());
        StatusText = "Undone.";
    }

    [RelayCommand]
    private void Redo()
    {
        if (_redo.Count == 0) return;
        // The mirror of Undo: the current state is pushed onto the undo stack before restoring the
        // redo state.
        _undo.Push(Snapshot());
        Restore(_redo.Pop());
        StatusText = "Redone.";
    }

    // ---------------------------------------------------------------------
    // Preview
    // ---------------------------------------------------------------------
    private static readonly double[] ZoomSteps = { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 3.0, 4.0 };

    /// <summary>A PreviewZoom of 0 means fit the window; anything else is an explicit zoom factor.</summary>
    public string ZoomText => $"{Math.Round(EffectiveZoom * 100)} %";
    /// <summary>
    /// In fit mode the zoom text shows the computed fit zoom rather than 0.
    /// </summary>
    private double EffectiveZoom => PreviewZoom > 0 ? PreviewZoom : _fitZoom;

    [RelayCommand]
    private async Task Preview(OrganizerPage? page)
    {
        if (page == null) return;
        // Zoom and image are reset only when a different page is opened. Opening the same page
        // again keeps the current zoom.
        if (!ReferenceEquals(PreviewPage, page))
        {
            PreviewZoom = 0;       // each page starts at "fit", showing its own thumbnail first
            PreviewImage = null;
        }

        PreviewPage = page;
        OnPropertyChanged(nameof(PreviewTitle));
        await RenderPreviewAsync();
    }

    /// <summary>Called by the window when its size (or monitor DPI) changes.</summary>
    public void SetPreviewArea(double w, double h, double dpiScale)
    {
        // Keeps the preview area at least 200 on each side.
        PreviewMaxW = Math.Max(200, w);
        PreviewMaxH = Math.Max(200, h);
        DpiScale = dpiScale;
        // Only fit mode depends on the area. An explicit zoom renders the same size whatever the
        // window size.
        if (HasPreview && PreviewZoom <= 0) _ = RenderPreviewAsync();
    }

    private async Task RenderPreviewAsync()
    {
        var page = PreviewPage;
        if (page == null) return;

        // Claims a new version, so any render already running for an older version gives up at its
        // next check.
        int version = ++_previewVersion;
        // A 90° or 270° turn swaps the visible sides, and the fit zoom is based on those visible
        // sides.
        double sw = page.IsTurned ? page.HeightPts : page.WidthPts;
        double sh = page.IsTurned ? page.WidthPts : page.HeightPts;

        // Points are converted to 96-per-inch units. For example, a 595.28 × 841.89 page in a 900
        // × 700 area gives min(900 / 793.7, 700 / 1122.5) = min(1.134, 0.624) = 0.624.
        _fitZoom = Math.Min(PreviewMaxW / (sw * 96 / 72.0), PreviewMaxH / (sh * 96 / 72.0));
        OnPropertyChanged(nameof(ZoomText));

        double zoom = EffectiveZoom;
        // Uses the unrotated page size. At zoom 0.624 the example page becomes 495 × 700.
        double imgW = Math.Round(page.WidthPts * 96 / 72.0 * zoom);
        double imgH = Math.Round(page.HeightPts * 96 / 72.0 * zoom);

        // Render in physical pixels so the picture stays sharp on scaled displays.
        int pw = (int)Math.Round(imgW * DpiScale);
        // Scaled by DpiScale, so at 1.5 a 495 × 700 image is rendered at 743 × 1050.
        int ph = (int)Math.Round(imgH * DpiScale);

        // The small thumbnail is already loaded, so show it at the right size straight away
        // and sharpen to the larger version when rendering finishes.
        if (PreviewImage == null || PreviewPage != page)
            PreviewImage = page.Thumbnail;

        // Setting the display size first lets the small thumbnail stretch to the final size right
        // away.
        PreviewWidth = imgW;
        PreviewHeight = imgH;
        // Blank pages have nothing to render, so the preview shows only the sized empty area.
        if (page.IsBlank) { PreviewImage = null; PreviewRendering = false; return; }

        PreviewRendering = true;
        // If another zoom or resize arrives within 60 ms, the version no longer matches and this
        // call stops before rendering.
        await Task.Delay(60);    // trim fast repeat zooms — each step renders a bigger picture
        if (version != _previewVersion) return;

        // RenderGate shares the app's render throttle, so large previews don't pile up in memory.
        var bmp = await Task.Run(async () =>
        {
            await PdfToImageService.RenderGate.WaitAsync();
            try
            {
                // Checked again after waiting for the gate, because the wait can take a while and
                // a newer request may have come in meanwhile.
                if (version != _previewVersion) return null;
                // The same pixels-per-inch calculation as the thumbnails, with a minimum of 20.
                int width = (int)Math.Max(20, Math.Round(pw / (page.WidthPts / 72.0)));
                return new PdfRenderService().RenderPage(page.File!.Bytes, page.SourcePage, width, pw, ph);
            }
            catch { return null; }
            finally { PdfToImageService.RenderGate.Release(); }
        });

        // The result is dropped if a newer render has started or a different page is now on view.
        if (version != _previewVersion || !ReferenceEquals(PreviewPage, page)) return;
        if (bmp != null) PreviewImage = bmp;
        PreviewRendering = false;
    }

    [RelayCommand]
    private async Task ZoomIn()
    {
        if (!HasPreview) return;
        // Goes to the first step above the current zoom. For example, from a fit of 0.624 that is
        // 0.75. The 0.01 margin stops a zoom that already equals a step from landing on it again,
        // and past 4.0 the zoom stays at 4.0.
        PreviewZoom = ZoomSteps.FirstOrDefault(s => s > EffectiveZoom + 0.01, ZoomSteps[^1]);
        await RenderPreviewAsync();
    }

    [RelayCommand]
    private async Task ZoomOut()
    {
        if (!HasPreview) return;
        // From 1.0 this gives 0.75. Below 0.5 the zoom stays at 0.5.
        var down = ZoomSteps.LastOrDefault(s => s < EffectiveZoom - 0.01, ZoomSteps[0]);
        // If the lower step is at or below the fit zoom, for example 0.75 with a fit of 0.8, the
        // preview goes back to fit mode instead.
        PreviewZoom = down <= _fitZoom + 0.01 ? 0 : down;
        await RenderPreviewAsync();
    }

    [RelayCommand]
    private async Task ZoomFit()
    {
        PreviewZoom = 0;
        await RenderPreviewAsync();
    }

    [RelayCommand]
    private async Task ZoomActual()
    {
        PreviewZoom = 1;
        await RenderPreviewAsync();
    }

    [RelayCommand]
    private void ClosePreview()
    {
        // Increasing the version makes any render still running drop its result.
        _previewVersion++;
        PreviewPage = null;
        PreviewImage = null;
        PreviewRendering = false;
    }

    [RelayCommand]
    private async Task PreviewStep(string dir)
    {
        if (PreviewPage == null) return;
        // Moves by one page from the current preview, and does nothing at either end of the list.
        int i = Pages.IndexOf(PreviewPage) + (dir == "prev" ? -1 : 1);
        if (i >= 0 && i < Pages.Count) await Preview(Pages[i]);
    }

    // ---------------------------------------------------------------------
    // Save
    // ---------------------------------------------------------------------
    [RelayCommand]
    private async Task Save()
    {
        // Does nothing on an empty list or while a save is running.
        if (Pages.Count == 0 || IsProcessing) return;

        // Copies of the list are taken, so edits made while the dialogs are open do not change
        // what gets saved.
        string? output = AskOutput(Pages.ToList(), extract: false);
        if (output == null) return;
        await SaveAsync(Pages.ToList(), output, false);
    }

    [RelayCommand]
    private async Task ExtractSelected()
    {
        var picked = Pages.Where(p => p.IsSelected).ToList();
        if (picked.Count == 0 || IsProcessing) return;

        string? output = AskOutput(picked, extract: true);
        if (output == null) return;
        await SaveAsync(picked, output, true);
    }

    private string? AskOutput(List<OrganizerPage> pages, bool extract)
    {
        // Uses the file of the first non-blank page, or the first open file, to choose the default
        // folder and name, with Documents and "Document" as the fallback.
        var source = pages.FirstOrDefault(p => !p.IsBlank)?.File ?? Files.FirstOrDefault();
        string folder = source == null ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                                       : Path.GetDirectoryName(source.Path)!;
        string name = source == null ? "Document" : Path.GetFileNameWithoutExtension(source.Path);

        // Only a full save offers to overwrite. Extracting always asks for a new file name.
        if (!extract && source != null)
        {
            // Offer to replace the original or to save a new file.
            bool multi = Files.Count > 1;
            // Used only to word the description, for example "the other 2 files stay as they are".
            int others = Files.Count - 1;

            var owner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
            var chooser = new PDFToolkit.Views.SaveOptionsDialog
            {
                Owner = owner,
                Title = multi ? "Save merged PDF" : "Save organized PDF",
                Heading = multi ? "Save merged PDF" : "Save organized PDF",
                Subtitle = multi
                    ? $"{pages.Count} pages from {Files.Count} files in one PDF"
                    : $"{pages.Count} page{(pages.Count == 1 ? "" : "s")} in the new order",
                NewFileLabel = "Save as a new file",
                NewFileDescription = multi ? "Keep all the original files and choose a name for the merged PDF"
                                           : "Keep the original and choose a name for the organized copy",
                OverwriteLabel = multi ? "Save into the first file" : "Replace the original",
                OverwriteDescription = multi
                    ? $"Update {source.Name} with all {pages.Count} pages — the other {(others == 1 ? "file stays" : $"{others} files stay")} as {(others == 1 ? "it is" : "they are")}"
                    : $"Update {source.Name} with the changes",
                ConfirmText = "Save",
                PreferNewFile = true
            };

            // Cancelling this dialog cancels the whole save.
            if (chooser.ShowDialog() != true) return null;
            // Overwriting returns the source path directly, without showing the file dialog.
            if (chooser.OverwriteOriginal) return source.Path;
        }

        // The suggested name is the source name plus " (pages)", " (merged)" or " (organized)".
        var sfd = new SaveFileDialog
        {
            Filter = Loc.T("PDF files (*.pdf)|*.pdf"),
            Title = extract ? "Save the selected pages as"
                  : Files.Count > 1 ? "Save the merged PDF as" : "Save the organized PDF as",
            InitialDirectory = folder,
            FileName = extract ? name + " (pages).pdf"
                     : Files.Count > 1 ? name + " (merged).pdf" : name + " (organized).pdf"
        };
        return sfd.ShowDialog() == true ? sfd.FileName : null;
    }

    private async Task SaveAsync(List<OrganizerPage> pages, string output, bool extract)
    {
        IsProcessing = true;
        HasResult = false;
        ProgressValue = 0;
        StatusText = extract ? $"Extracting {pages.Count} pages…" : $"Saving {pages.Count} pages…";

        try
        {
            // A blank page carries its own size. A source page is identified by file path and page
            // number.
            var entries = pages.Select(p => p.IsBlank
                    ? new OrganizerEntry(null, 0, p.Rotation, p.WidthPts, p.HeightPts)
                    : new OrganizerEntry(p.File!.Path, p.SourcePage, p.Rotation, 595.28, 841.89))
                .ToList();

            // The Progress instance is created here, so its reports arrive on the context that was
            // current when it was created.
            var result = await _service.SaveAsync(entries, output, new Progress<int>(v => ProgressValue = v));

            if (!result.Success)
            {
                StatusText = result.Error!;
                // A cancelled save shows only its status text, with no error box.
                if (result.Error != "Cancelled.")
                    AppMessage.Show(result.Error!, "PDF Organizer", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _resultPath = result.OutputPath;
            ResultTitle = extract ? $"{result.PageCount} page{(result.PageCount == 1 ? "" : "s")} extracted"
                                  : Files.Count > 1 ? "PDFs merged" : "PDF saved";
            ResultDetail = $"{result.PageCount} pages · {CompressorViewModel.FormatSize(new FileInfo(result.OutputPath).Length)} · {Path.GetFileName(result.OutputPath)}";
            HasResult = true;
            StatusText = "Saved.";

            // If the user saved over one of the open files, that file on disk has changed.
            // Reload it so the open pages point at the new file — otherwise a "saved" page
            // still references the old bytes and its next save writes the original back.
            var saved = Files.FirstOrDefault(f => string.Equals(f.Path, result.OutputPath, StringComparison.OrdinalIgnoreCase));
            // Matches when the output path is one of the open files, for example after "Replace
            // the original". The session is then rebuilt from the new file on disk.
            if (saved != null)
            {
                Pages.Clear();
                Files.Clear();
                // The old history points at pages from bytes that have been replaced, so it is
                // cleared.
                _undo.Clear();
                _redo.Clear();
                AddFiles(new[] { result.OutputPath });
                _undo.Clear();                       // what you just did is not undoable, it is saved
                HasResult = true;                    // AddFiles resets this
                RefreshState();
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Organizer save failed", ex);
            AppMessage.Show("Couldn't save: " + ex.Message, "PDF Organizer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsProcessing = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Only the service's running save is cancelled. The result comes back as a failed result
        // in SaveAsync.
        _service.Cancel();
        StatusText = "Cancelling…";
    }

    [RelayCommand]
    private void OpenResult()
    {
        if (_resultPath == null) return;
        // Opens the saved file with its default application, and any failure to launch is ignored.
        try { Process.Start(new ProcessStartInfo(_resultPath) { UseShellExecute = true }); } catch { }
    }

    [RelayCommand]
    private void ShowResult()
    {
        if (_resultPath == null) return;
        // /select opens Explorer with the saved file highlighted in its folder.
        try { Process.Start("explorer.exe", $"/select,\"{_resultPath}\""); } catch { }
    }
}
