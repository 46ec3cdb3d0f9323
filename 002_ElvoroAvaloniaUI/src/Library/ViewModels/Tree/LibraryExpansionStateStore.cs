using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Tree;

/// <summary>
/// Persists library-tree expansion state to a file in the user's local
/// AppData tree, so a project's expansion (and recency) survives across launches
/// without dirtying the project. The filename is keyed by the store's unique id.
///
/// Filesystem failures are swallowed: a transient read, write, or parse error only
/// has the tree open fresh, and a persistence hiccup must never interrupt the app.
/// </summary>
public sealed class LibraryExpansionStateStore
{
    private const string AppDataFolder = "Elvoro";
    private const string AppDataUiStateFolder = "ui-state";

    /// <summary>
    /// Not readonly because a rebind changes which file is read and written.
    /// </summary>
    private Guid _storeInstanceId;
    private readonly string _appDataRoot;

    // Settled trailing write for expansion and recency.
    private Elvoro.AvaloniaUI.Shared.DispatcherDebouncer? _saveDebouncer;
    /// <summary>
    /// A burst of pokes within 200 ms collapses into one write after the last one.
    /// </summary>
    private static readonly TimeSpan SaveDebounce = TimeSpan.FromMilliseconds(200);

    public LibraryExpansionStateStore(Guid storeInstanceId)
        : this(storeInstanceId, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) { }

    internal LibraryExpansionStateStore(Guid storeInstanceId, string appDataRoot)
    {
        // An empty id would make every project share one file name.
        if (storeInstanceId == Guid.Empty)
            throw new ArgumentException("A UI-state store requires a physical store identity.", nameof(storeInstanceId));
        _storeInstanceId = storeInstanceId;
        _appDataRoot = appDataRoot ?? throw new ArgumentNullException(nameof(appDataRoot));
        // Load runs last, after the id and root are set, because the file path depends on both.
        Load();
    }

    internal Guid StoreInstanceId => _storeInstanceId;

    /// <summary>
    /// Saves the current in-memory state under the new id without reloading; empty or unchanged ids
    /// are ignored.
    /// </summary>
    internal void CommitStoreRebind(Guid storeInstanceId)
    {
        if (storeInstanceId == Guid.Empty) return;
        if (_storeInstanceId == storeInstanceId) return;
        _storeInstanceId = storeInstanceId;
        Save();
    }

    // Sidebar Navigation section (keyed by node IDs)
    public Dictionary<Guid, bool> NavExpansion { get; private set; } = new();

    // Sidebar Beat section (keyed by beat IDs)
    public Dictionary<Guid, bool> BeatExpansion { get; private set; } = new();

    // Recently-selected background notes.
    public List<Guid> RecentBackgroundNotes { get; private set; } = new();

    public void Save()
    {
        try
        {
            string path = ResolveFilePath();
            string? directory = Path.GetDirectoryName(path);
            // CreateDirectory does nothing when the folder already exists.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // The DTO holds the live collections, not copies, so the serialized content is
            // whatever they contain at this moment.
            var dto = new UiStateDto
            {
                NavExpansion = NavExpansion,
                BeatExpansion = BeatExpansion,
                RecentBackgroundNotes = RecentBackgroundNotes
            };
            Elvoro.AppDomain.GlobalSupport.AtomicFileWriter.WriteAllText(path, JsonSerializer.Serialize(dto, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public void SaveDebounced()
    {
        // The debouncer is created on first use, so a store that is never saved this way never
        // builds one.
        _saveDebouncer ??= new Elvoro.AvaloniaUI.Shared.DispatcherDebouncer(SaveDebounce, Save);
        _saveDebouncer.Poke();
    }

    private void Load()
    {
        try
        {
            string path = ResolveFilePath();
            if (!File.Exists(path)) return;

            // A file of just "null" deserializes to null and leaves the defaults in place.
            var dto = JsonSerializer.Deserialize<UiStateDto>(File.ReadAllText(path), JsonOptions);
            if (dto is null) return;

            // A property absent from the file keeps the DTO's empty default, but an explicit null
            // in the JSON would be assigned as null.
            NavExpansion = dto.NavExpansion;
            BeatExpansion = dto.BeatExpansion;
            RecentBackgroundNotes = dto.RecentBackgroundNotes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    private string ResolveFilePath() =>
        Path.Combine(_appDataRoot, AppDataFolder, AppDataUiStateFolder, $"{_storeInstanceId:N}.json");

    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true };

    private sealed class UiStateDto
    {
        public Dictionary<Guid, bool> NavExpansion { get; set; } = new();
        public Dictionary<Guid, bool> BeatExpansion { get; set; } = new();
        public List<Guid> RecentBackgroundNotes { get; set; } = new();
    }
}
