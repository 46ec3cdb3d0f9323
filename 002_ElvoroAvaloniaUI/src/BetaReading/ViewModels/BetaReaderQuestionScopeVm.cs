/*
 * Describes what a beta-reader question asks about: the whole story, every target at one level, or
 * one target. Instances come only from the static WholeStory entry, ForLevel or ForTarget, because
 * the constructor is private. A target's folder path is stored as one joined string and split back
 * into a list on read. Being a record, two instances are equal when all their private fields
 * match.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;


using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shared.Picker;

public sealed record BetaReaderQuestionScopeVm : IPickerEntity
{
    public static BetaReaderQuestionScopeVm WholeStory { get; } = new(
        BetaReaderQuestionScope.WholeStory,
        string.Empty,
        Guid.Empty,
        "The whole story",
        "The whole story",
        string.Empty);

    private const string LevelGroupName = "Every target at a level";
    private const string StoryGroupName = "The whole story";
    private const string RootGroupName = "Ask";
    /// <summary>
    /// ForTarget joins folder names with this character and FolderPath splits on it, so ["Part 1",
    /// "Act 2"] is stored as one string and read back as the same two entries.
    /// </summary>
    private const char FolderPathSeparator = '\u001F';
    private readonly BetaReaderQuestionScope _kind;
    private readonly string _levelKey;
    private readonly Guid _targetId;
    private readonly string _folderPathKey;
    private readonly string _name;
    private readonly string _typeName;

    private BetaReaderQuestionScopeVm(
        BetaReaderQuestionScope kind,
        string levelKey,
        Guid targetId,
        string name,
        string typeName,
        string folderPathKey)
    {
        _kind = kind;
        _levelKey = levelKey;
        _targetId = targetId;
        _name = name;
        _typeName = typeName;
        _folderPathKey = folderPathKey;
    }

    public BetaReaderQuestionScope Kind => _kind;

    public string LevelKey => _levelKey;

    public Guid TargetId => _targetId;

    private string FolderPathKey => _folderPathKey;

    /// <summary>
    /// Splitting an empty string would give one empty entry, so an empty key returns an empty array
    /// instead.
    /// </summary>
    public IReadOnlyList<string> FolderPath =>
        FolderPathKey.Length == 0
            ? Array.Empty<string>()
            : FolderPathKey.Split(FolderPathSeparator);

    public string Name => _name;

    public string TypeName => _typeName;

    /// <summary>
    /// A target with TypeName "Chapter" and folders ["Part 1"] sits under ["Ask", "Chapter", "Part
    /// 1"]. Whole-story and level scopes sit directly under ["Ask"].
    /// </summary>
    public IReadOnlyList<string> GroupPath =>
        Kind == BetaReaderQuestionScope.Target
            ? [RootGroupName, TypeName, .. FolderPath]
            : [RootGroupName];

    public string Display => Name;

    public string IconGlyph => Kind switch
    {
        BetaReaderQuestionScope.WholeStory => "book-open-text",
        BetaReaderQuestionScope.Level => "stack",
        _ => "note",
    };

    public static BetaReaderQuestionScopeVm ForLevel(string levelKey, string levelName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(levelKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(levelName);
        // A level scope has no target id and no folders. Its name is built from the lowercased
        // level name, so "Scene" gives "Every scene".
        return new(
            BetaReaderQuestionScope.Level,
            levelKey,
            Guid.Empty,
            "Every " + levelName.ToLowerInvariant(),
            LevelGroupName,
            string.Empty);
    }

    public static BetaReaderQuestionScopeVm ForTarget(
        string levelKey,
        string levelName,
        Guid targetId,
        string title,
        IReadOnlyList<string> folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(levelKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(levelName);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(folderPath);
        // The level name becomes TypeName, which places the target under that level in GroupPath.
        // The title may be empty but not null, and an empty folder list gives an empty key.
        return new(
            BetaReaderQuestionScope.Target,
            levelKey,
            targetId,
            title,
            levelName,
            string.Join(FolderPathSeparator, folderPath));
    }
}
