/*
 * A view model for a page that password-protects a batch of PDFs or removes protection from them.
 * Paths from a drop or the browse dialog become SecurityFileItem entries, and each entry is
 * inspected on a background task whose result is applied back on the UI thread. The preset toggles
 * and the individual permission flags are kept in step through the _applyingPreset flag. Apply
 * validates the settings, asks where to save, then runs the eligible files one after another
 * through PdfSecurityService and fills in a summary. While IsProcessing is true, adding files,
 * removing files and starting another run are all refused.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using Microsoft.Win32;
using PDFToolkit.Views;

namespace PDFToolkit.ViewModels;

/// <summary>The Security page — protects PDFs with passwords and permissions, or unlocks them.</summary>
public partial class SecurityViewModel : ObservableObject, IFileDropTarget
{
	/// <summary>
	/// Any change to this collection raises HasFiles, CanApply and ApplyButtonText through the
	/// handler attached in the constructor.
	/// </summary>
	public ObservableCollection<SecurityFileItem> Files { get; } = new();

	// Segmented toggle bindings.
	public bool IsProtectMode { get => Mode == SecurityMode.Protect; set { if (value) Mode = SecurityMode.Protect; } }
	/// <summary>
	/// Both setters ignore false, so when a radio button unchecks itself the mode is left alone;
	/// only the button being checked changes Mode.
	/// </summary>
	public bool IsUnlockMode { get => Mode == SecurityMode.Unlock; set { if (value) Mode = SecurityMode.Unlock; } }

	/// <summary>
	/// Changing Mode also raises both toggle properties and the button text, because all three are
	/// computed from it.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsProtectMode))]
	[NotifyPropertyChangedFor(nameof(IsUnlockMode))]
	[NotifyPropertyChangedFor(nameof(ApplyButtonText))]
	private SecurityMode _mode = SecurityMode.Protect;

	[ObservableProperty] private bool _requireOpenPassword;

	/// <summary>
	/// The strength score and the match flag are computed from this value, so a change raises both.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(Strength), nameof(StrengthText), nameof(PasswordsMatch))]
	private string _openPassword = "";

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PasswordsMatch))]
	private string _confirmPassword = "";

	// --- Password strength -------------------------------------------------------------

	public int Strength => PdfSecurityService.PasswordStrength(OpenPassword);
	/// <summary>
	/// The discard arm catches every score other than 0 to 3; for example a score of 4 reads "Very
	/// strong".
	/// </summary>
	public string StrengthText => Strength switch { 0 => "", 1 => "Weak", 2 => "Fair", 3 => "Strong", _ => "Very strong" };
	/// <summary>
	/// This is true while the confirmation box is empty, so no mismatch shows before the user
	/// types. Validate still requires an exact match when an open password is required.
	/// </summary>
	public bool PasswordsMatch => string.IsNullOrEmpty(ConfirmPassword) || ConfirmPassword == OpenPassword;

	// --- Permissions -------------------------------------------------------------------

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsLockDown))]
	[NotifyPropertyChangedFor(nameof(IsReadAndPrint))]
	[NotifyPropertyChangedFor(nameof(IsCustomPreset))]
	private SecurityPreset _preset;

	/// <summary>
	/// Print backs the three print radio properties, so a change raises all of them.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PrintNone))]
	[NotifyPropertyChangedFor(nameof(PrintLow))]
	[NotifyPropertyChangedFor(nameof(PrintHigh))]
	private PrintPermission _print = PrintPermission.None;

	/// <summary>Changing a single permission switches the preset to Custom, unless a preset
	/// is being applied.</summary>
	private void MarkCustom() { if (!_applyingPreset) Preset = SecurityPreset.Custom; }
	/// <summary>
	/// Print has no change hook of its own, so the print radios route through here to mark the
	/// preset as Custom after the value is set.
	/// </summary>
	private void SetCustom(System.Action change) { change(); MarkCustom(); }

	/// <summary>
	/// The flag is raised first because each permission assignment below fires its On…Changed hook,
	/// and MarkCustom would otherwise overwrite the preset just chosen. ReadAndPrint allows
	/// high-quality printing; any other preset passed in denies printing. All four allow flags are
	/// cleared in every case.
	/// </summary>
	private void ApplyPreset(SecurityPreset p)
	{
		_applyingPreset = true;
		Preset = p;
		Print = p == SecurityPreset.ReadAndPrint ? PrintPermission.HighQuality : PrintPermission.None;
		AllowCopy = AllowEditing = AllowCommentsAndForms = AllowAssembly = false;
		_applyingPreset = false;
	}

	/// <summary>
	/// As with the mode toggles, only a true value acts. Choosing Custom sets Preset directly and
	/// leaves the current permissions as they are.
	/// </summary>
	public bool IsLockDown { get => Preset == SecurityPreset.LockDown; set { if (value) ApplyPreset(SecurityPreset.LockDown); } }
	public bool IsReadAndPrint { get => Preset == SecurityPreset.ReadAndPrint; set { if (value) ApplyPreset(SecurityPreset.ReadAndPrint); } }
	public bool IsCustomPreset { get => Preset == SecurityPreset.Custom; set { if (value) Preset = SecurityPreset.Custom; } }

	public bool PrintNone { get => Print == PrintPermission.None; set { if (value) SetCustom(() => Print = PrintPermission.None); } }
	public bool PrintLow { get => Print == PrintPermission.LowQuality; set { if (value) SetCustom(() => Print = PrintPermission.LowQuality); } }
	public bool PrintHigh { get => Print == PrintPermission.HighQuality; set { if (value) SetCustom(() => Print = PrintPermission.HighQuality); } }

	[ObservableProperty]
	private bool _allowCopy;

	[ObservableProperty] private bool _allowEditing;
	[ObservableProperty] private bool _allowCommentsAndForms;
	[ObservableProperty] private bool _allowAssembly;
	/// <summary>
	/// This is true only inside ApplyPreset, where it stops permission changes from switching the
	/// preset to Custom.
	/// </summary>
	private bool _applyingPreset;

	/// <summary>
	/// The generated setters call these hooks only when the value actually changes, so assigning
	/// the same value again does not turn the preset into Custom.
	/// </summary>
	partial void OnAllowCopyChanged(bool value) => MarkCustom();
	partial void OnAllowEditingChanged(bool value) => MarkCustom();
	partial void OnAllowCommentsAndFormsChanged(bool value) => MarkCustom();
	partial void OnAllowAssemblyChanged(bool value) => MarkCustom();

	[ObservableProperty] private bool _convertToImages;
	/// <summary>
	/// The value is only copied into ProtectSettings; DescribeProtection mentions image conversion
	/// only when ConvertToImages is set.
	/// </summary>
	[ObservableProperty] private int _imageDpi = 200;

	[ObservableProperty] private bool _addTraceStamp;

	/// <summary>
	/// The default stamp embeds the date at the moment the view model is built, in day/month/year
	/// order.
	/// </summary>
	[ObservableProperty]
	private string _traceText = $"Confidential · {DateTime.Now:dd/MM/yyyy}";

	[ObservableProperty]
	private string _generatedPassword = "";

	/// <summary>
	/// HasGeneratedPassword is computed from this value, so its change is raised here by hand.
	/// </summary>
	partial void OnGeneratedPasswordChanged(string value) => OnPropertyChanged(nameof(HasGeneratedPassword));

	/// <summary>
	/// When this is false, CurrentSettings sends an empty permissions password, and Apply takes the
	/// value the service returns in result.PermissionsPassword.
	/// </summary>
	[ObservableProperty] private bool _customPermissionsPassword;
	[ObservableProperty] private string _permissionsPassword = "";
	[ObservableProperty] private string _unlockPassword = "";

	// --- Files and status --------------------------------------------------------------

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanApply))]
	private bool _isProcessing;
	[ObservableProperty] private bool _hasResults;
	[ObservableProperty] private string _summaryTitle = "";
	[ObservableProperty] private string _summaryDetail = "";
	[ObservableProperty] private string _statusText = "Add PDF files to protect or unlock.";

	private readonly PdfSecurityService _service = new();

	public bool HasFiles => Files.Count > 0;
	public bool CanApply => HasFiles && !IsProcessing;
	public string ApplyButtonText
	{
		get
		{
			// Counts only the files the current mode would act on. For example, in Protect mode
			// with 3 files of which 1 is already protected, the text is "Protect 2 PDFs"; a count
			// of 0 or 1 gives "Protect PDF".
			int n = Mode == SecurityMode.Protect ? Files.Count(f => !f.IsProtected) : Files.Count(f => f.IsProtected);
			string verb = Mode == SecurityMode.Protect ? "Protect" : "Unlock";
			return n > 1 ? $"{verb} {n} PDFs" : $"{verb} PDF";
		}
	}

	public bool HasGeneratedPassword => !string.IsNullOrEmpty(GeneratedPassword);

	public SecurityViewModel()
	{
		Files.CollectionChanged += (_, _) =>
		{
			OnPropertyChanged(nameof(HasFiles));
			OnPropertyChanged(nameof(CanApply));
			OnPropertyChanged(nameof(ApplyButtonText));
		};
	}

	/// <summary>
	/// A dropped file goes through the same filtering as a browsed one.
	/// </summary>
	void IFileDropTarget.LoadFile(string filePath) => AddFiles(new[] { filePath });

	public void AddFiles(IEnumerable<string> paths)
	{
		// During a run the list is frozen so that the work list and its destination map stay
		// valid.
		if (IsProcessing) return;
		foreach (var p in paths)
		{
			// Skips paths that do not exist and names without a .pdf extension, comparing the
			// extension without regard to case.
			if (!File.Exists(p) || !p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
			// A path already in the list, compared without regard to case, is skipped rather than
			// added twice.
			if (Files.Any(f => string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))) continue;

			var item = new SecurityFileItem(p);
			Files.Add(item);
			// Inspection runs off the UI thread. The continuation uses the synchronization context
			// captured when AddFiles is called, so changes to items and to Mode happen there. A
			// faulted inspection falls back to an empty ProtectionInfo. Items still waiting have a
			// null Info, which fails the All check, so the switch to Unlock can only happen once
			// the last pending inspection reports that every file is encrypted.
			_ = Task.Run(() => PdfSecurityService.Inspect(p)).ContinueWith(t =>
			{
				item.Info = t.IsFaulted ? new ProtectionInfo() : t.Result;
				OnPropertyChanged(nameof(ApplyButtonText));
				// Everything dropped already protected → switch to Unlock so the action
				// the user wants (removing protection) is one press away.
				if (Files.All(f => f.Info?.IsEncrypted == true))
					Mode = SecurityMode.Unlock;
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}
		// Adding files hides the previous run's summary.
		HasResults = false;
		StatusText = "Choose the protection, then press the button.";
	}

	[RelayCommand]
	private void BrowseFiles()
	{
		var dialog = new OpenFileDialog
		{
			Filter = Loc.T("PDF Files (*.pdf)|*.pdf"),
			Multiselect = true,
			Title = Loc.T("Choose PDFs"),
		};
		if (dialog.ShowDialog() == true)
			AddFiles(dialog.FileNames);
	}

	[RelayCommand]
	private void RemoveFile(SecurityFileItem? item)
	{
		if (item != null && !IsProcessing) Files.Remove(item);
	}

	[RelayCommand]
	private void GeneratePermissionsPassword()
	{
		// Turns on the custom password and fills it with a service-generated value, passing 16.
		CustomPermissionsPassword = true;
		PermissionsPassword = PdfSecurityService.GeneratePassword(16);
	}

	[RelayCommand]
	private void CopyGeneratedPassword()
	{
		// If the clipboard throws, the error is swallowed and the status text is left unchanged.
		try { System.Windows.Clipboard.SetText(GeneratedPassword); StatusText = "Permissions password copied."; }
		catch { }
	}

	/// <summary>Why the job can't run yet, or null when it can.</summary>
	private string? Validate()
	{
		// Unlocking only needs one protected file here; whether UnlockPassword is correct is
		// decided by UnlockAsync.
		if (Mode == SecurityMode.Unlock)
		{
			if (!Files.Any(f => f.IsProtected)) return "None of these files is protected.";
			return null;
		}
		if (RequireOpenPassword)
		{
			if (OpenPassword.Length < 4) return "The open password needs at least 4 characters.";
			if (ConfirmPassword != OpenPassword) return "The two passwords don't match.";
		}
		if (CustomPermissionsPassword)
		{
			if (PermissionsPassword.Length < 4) return "The permissions password needs at least 4 characters.";
			// This only applies when an open password is actually required, since otherwise that
			// field is not sent.
			if (RequireOpenPassword && PermissionsPassword == OpenPassword)
				return "Use a different password for permissions — otherwise anyone who can open the file could lift the restrictions.";
		}
		var settings = CurrentSettings();
		// This check reads CurrentSettings, so an open password that is not required and a trace
		// stamp that is switched off both count as empty.
		if (!RequireOpenPassword && !settings.HasRestrictions && !settings.ConvertToImages && string.IsNullOrWhiteSpace(settings.TraceText))
			return "Nothing to apply — set a password or turn off at least one permission.";
		if (Files.All(f => f.IsProtected)) return "These files are already protected — switch to Unlock first.";
		return null;
	}

	/// <summary>
	/// An empty string stands for an option the user did not turn on.
	/// </summary>
	private ProtectSettings CurrentSettings() => new()
	{
		OpenPassword = RequireOpenPassword ? OpenPassword : "",
		PermissionsPassword = CustomPermissionsPassword ? PermissionsPassword : "",
		Print = Print,
		AllowCopy = AllowCopy,
		AllowEditing = AllowEditing,
		AllowCommentsAndForms = AllowCommentsAndForms,
		AllowAssembly = AllowAssembly,
		ConvertToImages = ConvertToImages,
		ImageDpi = ImageDpi,
		TraceText = AddTraceStamp ? TraceText : "",
	};

	[RelayCommand]
	private async Task Apply()
	{
		// Guards against a command invocation while the button should be disabled.
		if (!CanApply) return;
		string? blocked = Validate();
		if (blocked != null)
		{
			AppMessage.Show(blocked, "Security", MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}
		// ToList takes a snapshot, so Info updates made during the run cannot change which files
		// are processed.
		var work = Mode == SecurityMode.Protect ? Files.Where(f => !f.IsProtected).ToList() : Files.Where(f => f.IsProtected).ToList();
		// A null result means an empty work list or a cancelled dialog, and nothing has been
		// changed yet.
		var destinations = AskWhereToSave(work);
		if (destinations == null) return;

		IsProcessing = true;
		HasResults = false;
		// Clears the last run's password so a stale value is never offered again.
		GeneratedPassword = "";
		int done = 0;
		string? permsPassword = null;
		var settings = CurrentSettings();

		try
		{
			// Every row is reset first, then the rows outside the work list are labelled as
			// skipped.
			foreach (var f in Files) { f.Status = SecurityFileStatus.Ready; f.ResultText = ""; }
			foreach (var f in Files.Except(work))
				f.ResultText = Mode == SecurityMode.Protect ? "Skipped — already protected" : "Skipped — not protected";

			foreach (var item in work)
			{
				item.Status = SecurityFileStatus.Working;
				StatusText = $"{(Mode == SecurityMode.Protect ? "Protecting" : "Unlocking")} {item.Name}…";

				SecurityResult result;
				if (Mode == SecurityMode.Protect)
				{
					// The first file's pick fixes the password for the whole batch — otherwise
					// each file is encrypted under a different one and the caller can't reuse it.
					var p = permsPassword != null ? settings with { PermissionsPassword = permsPassword } : settings;
					result = await _service.ProtectAsync(item.Path, destinations[item], p);
					if (result.Success && permsPassword == null)
						permsPassword = result.PermissionsPassword;
				}
				else
					result = await _service.UnlockAsync(item.Path, destinations[item], UnlockPassword);

				if (result.Success)
				{
					item.Status = SecurityFileStatus.Done;
					item.OutputPath = result.OutputPath;
					item.ResultText = Mode == SecurityMode.Protect ? "Protected · AES-256" : "Unlocked";
					// When a file was overwritten in place, it is inspected again (synchronously,
					// on this thread) so that IsProtected and the button count reflect its new
					// state.
					if (string.Equals(result.OutputPath, item.Path, StringComparison.OrdinalIgnoreCase))
						item.Info = PdfSecurityService.Inspect(result.OutputPath);
					OnPropertyChanged(nameof(ApplyButtonText));
					done++;
				}
				else
				{
					item.Status = SecurityFileStatus.Failed;
					item.ResultText = result.Error;
				}
			}

			// The summary card is shown only if at least one file succeeded.
			if (done > 0)
			{
				HasResults = true;
				if (Mode == SecurityMode.Protect)
				{
					SummaryTitle = done == 1 ? "PDF protected" : $"{done} PDFs protected";
					SummaryDetail = DescribeProtection(settings);
					// A generated password is shown once, so hand it over — nothing else keeps it.
					if (!CustomPermissionsPassword && permsPassword is not null) GeneratedPassword = permsPassword;
				}
				else
				{
					SummaryTitle = done == 1 ? "PDF unlocked" : $"{done} PDFs unlocked";
					SummaryDetail = "Passwords and restrictions removed.";
				}
			}
			// For example, 2 successes out of 3 attempts read "Done — 2 of 3 files."
			StatusText = string.Format("Done — {0} of {1} file{2}.",
				done, work.Count, work.Count == 1 ? "" : "s");
		}
		finally
		{
			// Runs even if a service call throws, so the page never stays locked.
			IsProcessing = false;
		}
	}

	/// <summary>One line about what's now inside the file, for the success card.</summary>
	private static string DescribeProtection(ProtectSettings s)
	{
		// For example, no open password, printing denied, copying denied and editing allowed give
		// "opens without a password · no printing · no copying".
		var parts = new List<string>();
		parts.Add(string.IsNullOrEmpty(s.OpenPassword) ? "opens without a password" : "password to open");
		if (s.Print == PrintPermission.None) parts.Add("no printing");
		else if (s.Print == PrintPermission.LowQuality) parts.Add("low-quality printing only");
		if (!s.AllowCopy) parts.Add("no copying");
		if (!s.AllowEditing) parts.Add("no editing");
		if (s.ConvertToImages) parts.Add("text converted to images");
		if (!string.IsNullOrWhiteSpace(s.TraceText)) parts.Add("traceable stamp");
		return string.Join(" · ", parts);
	}

	/// <summary>Asks where the results should go. The app's own choice dialog —
	/// keep the file or replace it — and then whatever the answer needs: overwrite,
	/// one save dialog (one file) or copies next to the originals (several).</summary>
	private Dictionary<SecurityFileItem, string>? AskWhereToSave(List<SecurityFileItem> work)
	{
		// An empty work list returns null, which Apply treats the same as a cancel.
		if (work.Count == 0) return null;
		bool single = work.Count == 1;
		string suffix = Mode == SecurityMode.Protect ? "_protected" : "_unlocked";
		string verb = Mode == SecurityMode.Protect ? "protected" : "unlocked";

		// The dialog is owned by the active window, falling back to the main window.
		var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
			?? Application.Current.MainWindow;
		// For example, report.pdf in Protect mode becomes report_protected.pdf; if that file
		// exists the name tries "report_protected (2).pdf", then "(3)", and so on, until a free
		// name is found on disk.
		string NewPath(SecurityFileItem f)
		{
			var dir = Path.GetDirectoryName(f.Path)!;
			var stem = Path.GetFileNameWithoutExtension(f.Path) + suffix;
			var candidate = Path.Combine(dir, stem + ".pdf");
			int i = 2;
			while (File.Exists(candidate)) candidate = Path.Combine(dir, $"{stem} ({i++}).pdf");
			return candidate;
		}

		var choice = new SaveOptionsDialog
		{
			Owner = owner,
			Title = Loc.T("Save " + verb + " PDF"),
			Heading = single ? "Save " + verb + " PDF" : $"Save {work.Count} {verb} PDFs",
			Subtitle = "How do you want to save the result?",
			NewFileLabel = single ? "Save as a new file" : "Save as new files",
			NewFileDescription = single
				? "Keep the original and choose a name for the " + verb + " copy"
				: "Keep the originals — copies are saved next to them as …" + suffix + ".pdf",
			OverwriteLabel = single ? "Overwrite the original" : "Overwrite the originals",
			OverwriteDescription = single
				? "Replace " + work[0].Name + " — this can't be undone"
				: $"Replace the {work.Count} original files — this can't be undone",
			ConfirmText = Mode == SecurityMode.Protect ? "Protect" : "Unlock",
			PreferNewFile = true,
		};
		if (choice.ShowDialog() != true) return null;

		var map = new Dictionary<SecurityFileItem, string>();
		// Overwriting maps every file to its own path, and Apply later re-inspects files written
		// in place.
		if (choice.OverwriteOriginal)
		{
			foreach (var f in work) map[f] = f.Path;
			return map;
		}
		// A single file gets a save dialog pre-filled with the free suffixed name; cancelling it
		// aborts the whole run.
		if (single)
		{
			var dialog = new SaveFileDialog
			{
				Filter = Loc.T("PDF Files (*.pdf)|*.pdf"),
				Title = Loc.T("Save " + verb + " PDF as"),
				InitialDirectory = Path.GetDirectoryName(work[0].Path),
				FileName = Path.GetFileName(NewPath(work[0])),
			};
			if (dialog.ShowDialog() != true) return null;
			map[work[0]] = dialog.FileName;
			return map;
		}
		// Several files are written beside their originals, with no further prompts.
		foreach (var f in work)
			map[f] = NewPath(f);
		return map;
	}

	[RelayCommand]
	private void ShowFiles()
	{
		// Selects the first finished file's output in Explorer; if no file has finished, nothing
		// happens, and launch errors are swallowed.
		string? path = Files.FirstOrDefault(f => f.IsDone)?.OutputPath;
		if (path is null) return;
		try { _ = System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
		catch { }
	}
}
