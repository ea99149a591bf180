using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PDFToolkit.Models;
using PDFToolkit.Utils;

namespace PDFToolkit.Services;

/// <summary>
/// Service for storing and managing split rules
/// </summary>
public class RuleStorageService
{
    /// <summary>
    /// The directory is created in the constructor, so the file may be absent but its folder
    /// exists.
    /// </summary>
    private readonly string _rulesDirectory;
    private readonly string _rulesFilePath;
    private readonly JsonSerializerOptions _jsonOptions;

    public RuleStorageService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PDFToolkit", "Rules"))
    {
    }

    /// <summary>
    /// Tests or callers may pass any folder; all file names are derived from it.
    /// </summary>
    public RuleStorageService(string rulesDirectory)
    {
        _rulesDirectory = rulesDirectory;
        _rulesFilePath = Path.Combine(_rulesDirectory, "rules.json");

        // Ensure directory exists
        Directory.CreateDirectory(_rulesDirectory);

        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };
        // Enums are stored by name, so renaming an enum member makes older files fail to read.
        _jsonOptions.Converters.Add(new JsonStringEnumConverter());
    }

    /// <summary>
    /// rules.json can be used by more than one process at a time - a per-instance
    /// lock cannot stop them tearing the file. One session-wide critical section
    /// serialises every read-modify-write.
    /// </summary>
    private const string MutexName = @"Local\PDFToolkit.RulesFile";

    /// <summary>
    /// The mutex is opened and disposed per call, so the lock spans only this work and is never
    /// held between calls.
    /// </summary>
    private static T Locked<T>(Func<T> work)
    {
        using var mutex = new Mutex(false, MutexName);
        var acquired = false;
        try
        {
            // An abandoned mutex means another process died while holding it; ownership passes
            // here anyway, so the work goes on with a file that may be half-written.
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { acquired = true; }
            // After 15 seconds the caller gets an IOException instead of waiting forever.
            if (!acquired)
                throw new IOException("The rules file is busy (another save did not finish).");
            return work();
        }
        finally { if (acquired) mutex.ReleaseMutex(); }
    }

    // Callers own the lock; these do the bare file work.
    private List<RuleDefinition> ReadCore()
    {
        // A missing file is the first-run case: the example rules are written and returned, so the
        // file exists from then on.
        if (!File.Exists(_rulesFilePath))
        {
            // Create default rules on first load
            var rules = CreateDefaultRules();
            WriteCore(rules);
            return rules;
        }

        var json = ReadWithRetry(_rulesFilePath);
        try
        {
            // A file holding the JSON literal null yields an empty list, not an error.
            return JsonSerializer.Deserialize<List<RuleDefinition>>(json, _jsonOptions) ?? new();
        }
        catch (JsonException ex)
        {
            // The next save would overwrite this file and lose every rule. Keep it
            // for the user to recover, then start afresh so the app stays usable.
            var backup = Path.Combine(_rulesDirectory,
                $"rules.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            File.Copy(_rulesFilePath, backup, overwrite: true);
            Logger.Instance.Log($"rules.json could not be read ({ex.Message}); kept as {backup}", LogLevel.Error);
            // The unreadable file is left in place; the first save afterwards replaces it.
            return new();
        }
    }

    private void WriteCore(List<RuleDefinition> rules)
    {
        var json = JsonSerializer.Serialize(rules, _jsonOptions);

        // Write-then-move, but retry the move: a concurrent reader can transiently
        // hold rules.json and make the Move throw.
        var tmp = _rulesFilePath + ".tmp";
        // Up to 10 attempts, sleeping 100, 200 ... 900 ms between them (4.5 s in all); the tenth
        // failure propagates.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // The temp file is rewritten on each attempt, so a failed Move never leaves stale
                // content to be moved later.
                File.WriteAllText(tmp, json);
                // The move replaces rules.json in one step, so readers see either the old or the
                // new file, never a partial one.
                File.Move(tmp, _rulesFilePath, overwrite: true);
                break;
            }
            catch (IOException) when (attempt < 10)
            {
                Thread.Sleep(100 * attempt);
            }
        }
        Logger.Instance.Log($"Saved {rules.Count} rules successfully", LogLevel.Info);
    }

    /// <summary>Reads a file another process may be renaming at that instant.</summary>
    private static string ReadWithRetry(string path)
    {
        // Same schedule as WriteCore: at most 10 reads with 100 * attempt ms waits, then the
        // IOException propagates.
        for (int attempt = 1; ; attempt++)
        {
            try { return File.ReadAllText(path); }
            catch (IOException) when (attempt < 10)
            {
                System.Threading.Thread.Sleep(100 * attempt);
            }
        }
    }
    /// <summary>
    /// Load all rules from storage
    /// </summary>
    public Task<List<RuleDefinition>> LoadRulesAsync()
    {
        // Any failure, including a busy lock, is logged and turned into an empty list, so callers
        // cannot tell "no rules" from "could not load".
        return Task.Run(() =>
        {
            try
            {
                return Locked(ReadCore);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"Error loading rules: {ex.Message}", LogLevel.Error);
                return new List<RuleDefinition>();
            }
        });
    }

    /// <summary>
    /// Save all rules to storage
    /// </summary>
    public Task SaveRulesAsync(List<RuleDefinition> rules)
    {
        // Unlike loading, save failures are rethrown to the caller after logging.
        // Snapshot the list before leaving the caller's thread, so later changes by the caller
        // do not affect what gets written.
        var snapshot = rules.ToList();
        return Task.Run(() =>
        {
            try
            {
                Locked(() => { WriteCore(snapshot); return true; });
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"Error saving rules: {ex.Message}", LogLevel.Error);
                throw;
            }
        });
    }

    /// <summary>
    /// Save a single rule (add or update)
    /// </summary>
    public Task SaveRuleAsync(RuleDefinition rule)
    {
        return Task.Run(() =>
        {
            try
            {
                // Read, update and write under ONE lock so concurrent savers
                // cannot drop each other's rules.
                Locked(() =>
                {
                    var rules = ReadCore();
                    // Matching by Id makes this an upsert: an existing rule is replaced, a new one
                    // appended at the end.
                    rules.RemoveAll(r => r.Id == rule.Id);
                    // The caller's object is stamped too, since the timestamp is set on it
                    // directly.
                    rule.ModifiedDate = DateTime.Now;
                    rules.Add(rule);
                    WriteCore(rules);
                    return true;
                });
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"Error saving rule '{rule.Name}': {ex.Message}", LogLevel.Error);
                throw;
            }
        });
    }

    /// <summary>
    /// Delete a rule by ID
    /// </summary>
    public Task DeleteRuleAsync(string ruleId)
    {
        return Task.Run(() =>
        {
            // Read and write under one lock - see SaveRuleAsync.
            Locked(() =>
            {
                // Deleting an unknown Id writes nothing and reports no error.
                var rules = ReadCore();
                var rule = rules.FirstOrDefault(r => r.Id == ruleId);
                if (rule != null)
                {
                    rules.Remove(rule);
                    WriteCore(rules);
                    Logger.Instance.Log($"Deleted rule: {rule.Name}", LogLevel.Info);
                }
                return true;
            });
        });
    }

    /// <summary>
    /// Export a rule to a JSON file
    /// </summary>
    public async Task ExportRuleAsync(RuleDefinition rule, string filePath)
    {
        try
        {
            // Exported and imported files are single rules, not lists, and are written without the
            // mutex or temp-file swap.
            var json = JsonSerializer.Serialize(rule, _jsonOptions);
            await File.WriteAllTextAsync(filePath, json);
            Logger.Instance.Log($"Exported rule to: {filePath}", LogLevel.Info);
        }
        catch (Exception ex)
        {
            Logger.Instance.Log($"Error exporting rule: {ex.Message}", LogLevel.Error);
            throw;
        }
    }

    /// <summary>
    /// Import a rule from a JSON file
    /// </summary>
    public async Task<RuleDefinition?> ImportRuleAsync(string filePath)
    {
        try
        {
            var json = await File.ReadAllTextAsync(filePath);
            var rule = JsonSerializer.Deserialize<RuleDefinition>(json, _jsonOptions);

            if (rule != null)
            {
                // Generate new ID and update dates
                rule.Id = Guid.NewGuid().ToString();
                rule.CreatedDate = DateTime.Now;
                rule.ModifiedDate = DateTime.Now;

                // Saving happens under the file lock, so the import cannot lose rules saved
                // concurrently.
                await SaveRuleAsync(rule);
                Logger.Instance.Log($"Imported rule: {rule.Name}", LogLevel.Info);
                return rule;
            }

            // Reached only when the file holds JSON null; malformed JSON throws and is rethrown
            // below.
            return null;
        }
        catch (Exception ex)
        {
            Logger.Instance.Log($"Error importing rule: {ex.Message}", LogLevel.Error);
            throw;
        }
    }

    /// <summary>
    /// Get a rule by ID
    /// </summary>
    public async Task<RuleDefinition?> GetRuleByIdAsync(string ruleId)
    {
        // Goes through LoadRulesAsync, so a load failure reads as "not found".
        var rules = await LoadRulesAsync();
        return rules.FirstOrDefault(r => r.Id == ruleId);
    }

    /// <summary>
    /// Create default example rules
    /// </summary>
    private List<RuleDefinition> CreateDefaultRules()
    {
        var rules = new List<RuleDefinition>();

        // Example 1: Split invoices by Invoice ID and Bill To
        var invoiceRule = new RuleDefinition
        {
            Name = "Demo-InvoiceID",
            Description = "Split invoices by Invoice ID and Bill To information",
            Condition = SplitCondition.TriggerForFindDifferentText,
            SeparatorMode = SeparatorPageMode.FirstPageOfRange,
            FilenamePattern = new FilenamePattern
            {
                Pattern = "{part}_{splittag}_from_{pagebegin}_to_{pageend}",
                Prefix = "Invoice_",
                UseCounter = true,
                CounterStart = 1,
                CounterPadding = 3
            }
        };

        invoiceRule.Tags.Add(new SplitTag
        {
            Name = "InvoiceNumber",
            SearchText = "Invoice #",
            Position = TagPosition.FirstPage,
            Region = PageRegion.Top,
            CaseSensitive = false,
            MustExist = true
        });

        invoiceRule.Tags.Add(new SplitTag
        {
            Name = "BillTo",
            SearchText = "BILL TO:",
            Position = TagPosition.FirstPage,
            Region = PageRegion.Middle,
            CaseSensitive = false,
            MustExist = false
        });

        rules.Add(invoiceRule);

        // Example 2: Split by customer name changed
        var customerRule = new RuleDefinition
        {
            Name = "Split-by-Customer",
            Description = "Split documents when customer name changes",
            Condition = SplitCondition.TagValueChanged,
            SeparatorMode = SeparatorPageMode.PageWithTag,
            FilenamePattern = new FilenamePattern
            {
                Pattern = "{splittag}_{date}",
                UseCounter = false
            }
        };

        customerRule.Tags.Add(new SplitTag
        {
            Name = "CustomerName",
            SearchText = "Customer:",
            Position = TagPosition.AnyPage,
            Region = PageRegion.Top,
            CaseSensitive = false,
            MustExist = true
        });

        rules.Add(customerRule);

        // Example 3: Split on blank pages
        var blankPageRule = new RuleDefinition
        {
            Name = "Blank-Page-Split",
            Description = "Split on blank pages",
            Condition = SplitCondition.BlankPage,
            SeparatorMode = SeparatorPageMode.PageBeforeTag,
            FilenamePattern = new FilenamePattern
            {
                Pattern = "Document_{part}",
                UseCounter = true,
                CounterStart = 1,
                CounterPadding = 4
            }
        };

        rules.Add(blankPageRule);

        return rules;
    }

    /// <summary>
    /// Get rules directory path (for UI to show location)
    /// </summary>
    public string GetRulesDirectory()
    {
        return _rulesDirectory;
    }
}
