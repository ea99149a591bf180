/*
 * Models named groups of employees that are matched by key. Each GroupMember holds an identity
 * number, an employee number and a name, and exposes its normalized keys through GetKeys, which
 * relies on EmployeeGroup.NormalizeKey so that both sides compare in one canonical form. Every
 * setter raises PropertyChanged so bound views refresh. Edits to the member list instead need an
 * explicit NotifyMembersChanged call. Validate reports all problems at once, and Clone produces a
 * copy that shares no members with the original.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace PDFToolkit.Models;

/// <summary>One employee inside a group. Either key (ID number / employee number) can match a PDF.</summary>
public class GroupMember : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _identityNumber = string.Empty;
    /// <summary>
    /// Each member setter trims its value and turns null into an empty string, so stored values
    /// never carry surrounding whitespace.
    /// </summary>
    public string IdentityNumber { get => _identityNumber; set { _identityNumber = value?.Trim() ?? string.Empty; OnPropertyChanged(); } }

    private string _employeeNumber = string.Empty;
    public string EmployeeNumber { get => _employeeNumber; set { _employeeNumber = value?.Trim() ?? string.Empty; OnPropertyChanged(); } }

    private string _name = string.Empty;
    public string Name { get => _name; set { _name = value?.Trim() ?? string.Empty; OnPropertyChanged(); } }

    /// <summary>All non-empty keys for matching, normalized. Duplicates are ignored.</summary>
    public IEnumerable<string> GetKeys()
    {
        var id = EmployeeGroup.NormalizeKey(IdentityNumber);
        if (id.Length > 0) yield return id;
        var emp = EmployeeGroup.NormalizeKey(EmployeeNumber);
        // Keys are compared after normalizing. IdentityNumber "12-34" and EmployeeNumber "1234"
        // both become "1234", so only one key is yielded. A member with both numbers blank yields
        // none.
        if (emp.Length > 0 && emp != id) yield return emp;
    }

    /// <summary>
    /// Falls back from Name to EmployeeNumber to IdentityNumber, and is empty when all three are
    /// blank.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Name)
        ? (string.IsNullOrWhiteSpace(EmployeeNumber) ? IdentityNumber : EmployeeNumber)
        : Name;

    public GroupMember Clone() => new() { IdentityNumber = IdentityNumber, EmployeeNumber = EmployeeNumber, Name = Name };

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public class EmployeeGroup : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public const string DefaultFilenamePattern = "{name} - {group}";

    private string _id = Guid.NewGuid().ToString();
    public string Id { get => _id; set { _id = value; OnPropertyChanged(); } }

    private string _name = "New Group";
    /// <summary>
    /// DisplayName embeds Name, so a rename raises that property too.
    /// </summary>
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); } }

    private string _description = string.Empty;
    public string Description { get => _description; set { _description = value; OnPropertyChanged(); } }

    private string _color = "#3F51B5";
    public string Color { get => _color; set { _color = value; OnPropertyChanged(); } }

    private string _filenamePattern = DefaultFilenamePattern;
    public string FilenamePattern { get => _filenamePattern; set { _filenamePattern = value; OnPropertyChanged(); } }

    private bool _isEnabled = true;
    public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged(); } }

    private string _detectionRuleId = string.Empty;
    /// <summary>
    /// Null is stored as empty, so "no rule" is always the empty string, never null.
    /// </summary>
    public string DetectionRuleId { get => _detectionRuleId; set { _detectionRuleId = value ?? string.Empty; OnPropertyChanged(); } }

    private GroupOutputMode _outputMode;
    public GroupOutputMode OutputMode { get => _outputMode; set { _outputMode = value; OnPropertyChanged(); } }

    private bool _createSubfolder = true;
    public bool CreateSubfolder { get => _createSubfolder; set { _createSubfolder = value; OnPropertyChanged(); } }

    private DateTime _createdDate = DateTime.Now;
    public DateTime CreatedDate { get => _createdDate; set { _createdDate = value; OnPropertyChanged(); } }

    private DateTime _modifiedDate = DateTime.Now;
    public DateTime ModifiedDate { get => _modifiedDate; set { _modifiedDate = value; OnPropertyChanged(); } }

    public ObservableCollection<GroupMember> Members { get; set; } = new();

    /// <summary>List label: "Name (N)". Raised explicitly whenever the member list changes.</summary>
    public string DisplayName => $"{Name} ({Members.Count})";

    /// <summary>Call after add/remove/replace on <see cref="Members"/> — the desktop list re-renders from DisplayName.</summary>
    public void NotifyMembersChanged()
    {
        OnPropertyChanged(nameof(Members));
        OnPropertyChanged(nameof(DisplayName));
    }

    public (bool IsValid, System.Collections.Generic.List<string> Issues) Validate()
    {
        var issues = new System.Collections.Generic.List<string>();
        if (string.IsNullOrWhiteSpace(Name)) issues.Add("Group name is required");
        if (Members.Count == 0) issues.Add("Add at least one employee (ID or employee number)");
        // A member is keyless when both numbers normalize to empty, for example "--" or only
        // spaces.
        if (Members.Any(m => !m.GetKeys().Any())) issues.Add("Every employee needs an ID number or an employee number");
        // Every check runs, so Issues can hold several messages. IsValid is true only when the
        // list is empty.
        return (issues.Count == 0, issues);
    }

    public EmployeeGroup Clone(bool newId = true)
    {
        // With newId true, the copy gets a new GUID, a " (Copy)" name suffix and current
        // timestamps. With false, it keeps Id, Name and both dates unchanged.
        var copy = new EmployeeGroup
        {
            Id = newId ? Guid.NewGuid().ToString() : Id,
            Name = newId ? Name + " (Copy)" : Name,
            Description = Description,
            Color = Color,
            FilenamePattern = FilenamePattern,
            IsEnabled = IsEnabled,
            DetectionRuleId = DetectionRuleId,
            OutputMode = OutputMode,
            CreateSubfolder = CreateSubfolder,
            CreatedDate = newId ? DateTime.Now : CreatedDate,
            ModifiedDate = newId ? DateTime.Now : ModifiedDate
        };
        // Members are cloned one by one, so editing the copy's members leaves the original's
        // untouched.
        foreach (var m in Members) copy.Members.Add(m.Clone());
        return copy;
    }

    /// <summary>Match key: letters and digits only, uppercased; Arabic-Indic digits become Latin digits.</summary>
    public static string NormalizeKey(string? value)
    {
        // Null, empty and whitespace-only input return an empty string before the builder is
        // allocated.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            // Both digit ranges are checked before IsLetterOrDigit, which would otherwise accept
            // them unchanged. Subtracting the range start maps each one to a Latin digit, so
            // U+0663 minus U+0660 is 3, giving '3'. Any character that is neither letter nor
            // digit, such as a hyphen or space, is dropped, so "ab-12" becomes "AB12".
            if (c is >= '\u0660' and <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
            else if (c is >= '\u06F0' and <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
            else if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
