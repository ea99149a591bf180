using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PDFToolkit.ViewModels;

/// <summary>
/// One source file in the Organizer: its bytes, page sizes and tag color.
/// </summary>
public partial class OrganizerFile : ObservableObject
{
	public string Path { get; }
	public string Name => System.IO.Path.GetFileName(Path);
	public byte[]? Bytes { get; }
	public int PageCount { get; }
	public Brush Color { get; }
	public List<(double W, double H)> Sizes { get; }

	[ObservableProperty] private int _pagesInUse;

	/// <summary>
	/// InfoText depends on PagesInUse, so it must be re-announced here.
	/// </summary>
	partial void OnPagesInUseChanged(int value) => OnPropertyChanged(nameof(InfoText));

	/// <summary>
	/// With 12 pages and 5 in use this reads "5 of 12 pages used"; the singular form appears only
	/// when every page is in use.
	/// </summary>
	public string InfoText => PagesInUse == PageCount
		? $"{PageCount} page{(PageCount == 1 ? "" : "s")}"
		: $"{PagesInUse} of {PageCount} pages used";

	public OrganizerFile(string path, byte[]? bytes, List<(double W, double H)> sizes, Brush color)
	{
		Path = path;
		Bytes = bytes;
		Sizes = sizes;
		// PageCount always equals the number of recorded sizes.
		PageCount = sizes.Count;
		Color = color;
	}
}

/// <summary>One slot in an Organizer card row: a source page or a blank.</summary>
public partial class OrganizerPage : ObservableObject
{
	public const double ThumbLong = 300;

	/// <summary>Null marks a blank page.</summary>
	public OrganizerFile? File { get; }
	/// <summary>1-based page within File; 0 for a blank page.</summary>
	public int SourcePage { get; }
	public double WidthPts { get; }
	public double HeightPts { get; }
	/// <summary>Card canvas at thumbnail scale, in device units.</summary>
	public double CardW { get; }
	public double CardH { get; }

	[ObservableProperty] private BitmapSource? _thumbnail;
	/// <summary>
	/// IsTurned is derived from Rotation, so it is announced with it.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsTurned))]
	private int _rotation;
	[ObservableProperty] private bool _isSelected;
	[ObservableProperty] private int _position;
	[ObservableProperty] private string _dropHint = "";

	public bool IsBlank => File == null;
	/// <summary>
	/// True for quarter turns such as 90 or 270, when width and height swap on screen.
	/// </summary>
	public bool IsTurned => Rotation % 180 != 0;

	/// <summary>The tag strip's color: the source file's, gray for blanks.</summary>
	public Brush TagBrush => File?.Color ?? Brushes.LightGray;

	/// <summary>Provenance line shown under the page number.</summary>
	public string SourceText => IsBlank
		? "Blank page"
		: $"{File!.Name} · page {SourcePage}";

	/// <summary>
	/// A zero or negative long side would make the scale infinite or negative.
	/// </summary>
	public OrganizerPage(OrganizerFile? file, int sourcePage, double wPts, double hPts)
	{
		File = file;
		SourcePage = sourcePage;
		WidthPts = wPts;
		HeightPts = hPts;

		// Card fits a ThumbLong x ThumbLong box at the page's own proportions
		double s = ThumbLong / Math.Max(wPts, hPts);
		// For example, a 612 x 792 point page scales by 300/792, giving a 232 x 300 card.
		CardW = Math.Round(wPts * s);
		CardH = Math.Round(hPts * s);
	}

	/// <summary>
	/// A fresh instance of the same page, keeping its thumbnail and rotation.
	/// </summary>
	public OrganizerPage Clone() =>
		new(File, SourcePage, WidthPts, HeightPts)
		{
			Thumbnail = Thumbnail,
			Rotation = Rotation,
		};
}
