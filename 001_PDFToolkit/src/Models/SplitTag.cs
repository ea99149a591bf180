/*
 * Holds one split tag's settings as bindable properties: search text or regex pattern, page
 * position and region, matching flags, an occurrence number and four coordinates. Each of the
 * fourteen setters stores its value and then raises PropertyChanged with its own property name,
 * even when the value is unchanged, so bound views refresh. Clone copies all fourteen properties
 * into a fresh instance.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PDFToolkit.Models;

public class SplitTag : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _searchText = string.Empty;
    /// <summary>
    /// Left at the enum's default, so a new tag starts at AnyPage; the coordinates start at zero.
    /// </summary>
    private TagPosition _position;
    private PageRegion _region = PageRegion.Entire;
    private bool _caseSensitive;
    private bool _useRegex;
    private string _regexPattern = string.Empty;
    /// <summary>
    /// A new tag starts with MustExist true, Region Entire and OccurrenceIndex 1; no setter checks
    /// its range.
    /// </summary>
    private bool _mustExist = true;
    private bool _splitIfBlank;
    private int _occurrenceIndex = 1;
    private double _x1;
    private double _y1;
    private double _x2;
    private double _y2;

    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    public string SearchText { get => _searchText; set { _searchText = value; OnPropertyChanged(); } }
    public TagPosition Position { get => _position; set { _position = value; OnPropertyChanged(); } }
    public PageRegion Region { get => _region; set { _region = value; OnPropertyChanged(); } }
    public bool CaseSensitive { get => _caseSensitive; set { _caseSensitive = value; OnPropertyChanged(); } }
    public bool UseRegex { get => _useRegex; set { _useRegex = value; OnPropertyChanged(); } }
    public string RegexPattern { get => _regexPattern; set { _regexPattern = value; OnPropertyChanged(); } }
    public bool MustExist { get => _mustExist; set { _mustExist = value; OnPropertyChanged(); } }
    public bool SplitIfBlank { get => _splitIfBlank; set { _splitIfBlank = value; OnPropertyChanged(); } }
    public int OccurrenceIndex { get => _occurrenceIndex; set { _occurrenceIndex = value; OnPropertyChanged(); } }
    public double X1 { get => _x1; set { _x1 = value; OnPropertyChanged(); } }
    public double Y1 { get => _y1; set { _y1 = value; OnPropertyChanged(); } }
    public double X2 { get => _x2; set { _x2 = value; OnPropertyChanged(); } }
    public double Y2 { get => _y2; set { _y2 = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Setting the copy's properties raises PropertyChanged on an object with no subscribers yet,
    /// and the copy carries over none of the original's handlers. A property added to the class is
    /// left at its default in the copy unless it is also listed here.
    /// </summary>
    public SplitTag Clone() => new()
    {
        Name = Name, SearchText = SearchText, Position = Position, Region = Region,
        CaseSensitive = CaseSensitive, UseRegex = UseRegex, RegexPattern = RegexPattern,
        MustExist = MustExist, SplitIfBlank = SplitIfBlank, OccurrenceIndex = OccurrenceIndex,
        X1 = X1, Y1 = Y1, X2 = X2, Y2 = Y2
    };
}
