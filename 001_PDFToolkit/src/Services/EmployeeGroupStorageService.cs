/*
 * Keeps employee groups as one JSON list in groups.json under the user's application-data folder,
 * and turns pasted text into group members. Every change runs load, modify, then write in full:
 * SaveGroup, DeleteGroup and ImportGroup all call LoadGroups and then SaveGroups. LoadGroups gives
 * an empty list for a missing, null or malformed file, but it lets IO and access errors escape, so
 * those calls stop before anything is written. ParseMembers and CreateMember are static and do not
 * touch the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PDFToolkit.Models;
using PDFToolkit.Utils;

namespace PDFToolkit.Services
{
    public class EmployeeGroupStorageService
    {
        private readonly string _groupsDirectory;
        private readonly string _groupsFilePath;
        /// <summary>
        /// Shared by load, save, export and import, so every file written here can be read back
        /// with the same settings.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        public EmployeeGroupStorageService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _groupsDirectory = Path.Combine(appData, "PDFToolkit", "Groups");
            _groupsFilePath = Path.Combine(_groupsDirectory, "groups.json");

            // The directory is created up front, so later writes and the backup copy need no
            // existence check.
            Directory.CreateDirectory(_groupsDirectory);

            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            // Enums are stored by name rather than by number.
            _jsonOptions.Converters.Add(new JsonStringEnumConverter());
        }

        /// <summary>A groups.json that cannot be read shows as no groups here; LoadGroups itself
        /// throws then, so a save never writes over it.</summary>
        public Task<List<EmployeeGroup>> LoadGroupsAsync() => Task.Run(() =>
        {
            try { return LoadGroups(); }
            catch (Exception ex)
            {
                Logger.Instance.Log("Error loading employee groups: " + ex.Message, LogLevel.Error);
                return new List<EmployeeGroup>();
            }
        });

        public List<EmployeeGroup> LoadGroups()
        {
            try
            {
                if (!File.Exists(_groupsFilePath))
                    return new List<EmployeeGroup>();

                var json = File.ReadAllText(_groupsFilePath);
                // A file holding the JSON literal null also comes back as an empty list.
                return JsonSerializer.Deserialize<List<EmployeeGroup>>(json, _jsonOptions)
                    ?? new List<EmployeeGroup>();
            }
            catch (JsonException ex)
            {
                // Keep the unreadable file so saved groups are not silently lost.
                var backup = Path.Combine(_groupsDirectory, $"groups.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                // The backup overwrites any copy with the same second-level timestamp, and a
                // failed copy is ignored so the load still returns.
                try { File.Copy(_groupsFilePath, backup, true); } catch { }
                Logger.Instance.Log("groups.json could not be read (" + ex.Message + "); kept as " + backup, LogLevel.Error);
                return new List<EmployeeGroup>();
            }
            catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
            {
                Logger.Instance.Log("Error loading employee groups: " + ex.Message, LogLevel.Error);
                return new List<EmployeeGroup>();
            }
        }

        // ----- Member text: one per line, any of … number / "number: name" / "id \t # \t name" -----

        static readonly Regex NumberRegex = new Regex(@"[0-9٠-٩۰-۹]+", RegexOptions.Compiled);
        static readonly Regex LetterRegex = new Regex(@"\p{L}", RegexOptions.Compiled);

        /// <summary>
        /// Parses pasted member lines. <paramref name="numbersAreIds"/> decides what a bare number means:
        /// true = identity number, false = employee number. Lines carrying a name put the number first.
        /// </summary>
        public static List<GroupMember> ParseMembers(string? text, bool numbersAreIds)
        {
            var result = new List<GroupMember>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;

                // The pattern accepts ASCII, Arabic-Indic and Extended Arabic-Indic digit runs, so
                // "١٢٣٤" counts as a number like "1234".
                var numbers = NumberRegex.Matches(line).Select(m => EmployeeGroup.NormalizeKey(m.Value)).ToList();
                bool hasLetters = LetterRegex.IsMatch(line);
                bool tabbed = line.Contains('\t');
                if (numbers.Count == 0) continue; // a line without digits names nobody.

                // Plain number (or several) on their own line = paste lists, "1234\n1235".
                if (!hasLetters && !tabbed)
                {
                    // Each number on a letter-free line becomes its own nameless member, so "1234
                    // 1235" gives two members.
                    foreach (var n in numbers) result.Add(CreateMember(n, null, null, numbersAreIds));
                    continue;
                }

                // The name is whatever is left once digits and the separators tab , ; | - _ : are
                // replaced by spaces, so hyphens and digits inside a name are lost as well.
                var name = NumberRegex.Replace(line, " ");
                name = System.Text.RegularExpressions.Regex.Replace(name, @"[\t,;|\-_:]+", " ");
                name = System.Text.RegularExpressions.Regex.Replace(name, @"\s+", " ").Trim();

                // Only the first two numbers are kept. With numbersAreIds false, "1234: Sara"
                // gives EmployeeNumber from 1234, an empty IdentityNumber and Name "Sara". With it
                // true, "1001\t55\tAli" gives IdentityNumber 1001 and EmployeeNumber 55.
                result.Add(CreateMember(numbers[0], numbers.Count > 1 ? numbers[1] : null, name, numbersAreIds));
            }
            return result;
        }

        static GroupMember CreateMember(string first, string? second, string? name, bool firstIsId)
        {
            // The first number goes to the field picked by firstIsId and the second to the other
            // one. A missing number or name is stored as an empty string, never null.
            return new GroupMember
            {
                IdentityNumber = firstIsId ? first : (second ?? string.Empty),
                EmployeeNumber = firstIsId ? (second ?? string.Empty) : first,
                Name = name ?? string.Empty
            };
        }
        
        public void SaveGroups(List<EmployeeGroup> groups)
        {
            var json = JsonSerializer.Serialize(groups, _jsonOptions);
            var tempPath = _groupsFilePath + ".tmp";
            // The JSON goes to a .tmp file first and then replaces groups.json, so a write that
            // fails partway leaves the previous file untouched.
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _groupsFilePath, true);
            Logger.Instance.Log($"Saved {groups.Count} employee groups", LogLevel.Info);
        }
        
        public void SaveGroup(EmployeeGroup group)
        {
            var groups = LoadGroups();
            // Any stored group with the same Id is replaced, and the saved group goes to the end
            // of the list.
            groups.RemoveAll(g => g.Id == group.Id);
            
            group.ModifiedDate = DateTime.Now;
            
            groups.Add(group);
                
            SaveGroups(groups);
        }
        
        public void DeleteGroup(string groupId)
        {
            var groups = LoadGroups();
            // The file is rewritten only when at least one group with that Id was removed.
            if (groups.RemoveAll(g => g.Id == groupId) > 0)
                SaveGroups(groups);
        }

        public void ExportGroup(EmployeeGroup group, string filePath)
            => File.WriteAllText(filePath, JsonSerializer.Serialize(group, _jsonOptions));

        public EmployeeGroup? ImportGroup(string filePath)
        {
            var group = JsonSerializer.Deserialize<EmployeeGroup>(File.ReadAllText(filePath), _jsonOptions);
            if (group == null) return null;
            // Each import gets a new Id, so it is added as a new group and never replaces an
            // existing one. A null document returns null and saves nothing.
            group.Id = Guid.NewGuid().ToString();
            group.CreatedDate = DateTime.Now;
            group.ModifiedDate = DateTime.Now;
            SaveGroup(group);
            return group;
        }
        
        public string GetGroupsDirectory() => _groupsDirectory;
    }
}
