/*
 * Builds and holds one writing project: a shared library, recycle bin, corkboard, map, quarantine
 * and undo registry, plus an ordered list of story workspaces with one of them active. The
 * constructors create one quarantine and pass it to every manager, and the first workspace takes
 * the library's own three scene roots. Factory methods then register template tags, seed an
 * example character and lay out starter scenes, lanes, focuses and timestamps. Workspace methods
 * validate ids and scene-root identities before they change the list, and switching the active
 * workspace repoints the library's scene positions at that workspace's roots.
 */
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Usage;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AppDomain.Project;

/// <summary>
/// The project's identity is a ProjectId. The workspace list is never left empty: the constructor
/// adds one entry, LoadWorkspaces rejects an empty list and RemoveWorkspace refuses to remove the
/// last entry.
/// </summary>
public class ProjectManager : Identity<ProjectManager, ProjectId>
{
    /// <summary>
    /// Order matters: index 0 is the fallback active workspace, and MoveWorkspace and
    /// InsertWorkspace change positions without touching the active id.
    /// </summary>
    private readonly List<ProjectWorkspace> _workspaces;
    private Guid _activeWorkspaceId;
    /// <summary>
    /// Holds the subscription that prunes stale recycle-bin marks after every mutation.
    /// </summary>
    private readonly IDisposable _destructionMarkUpkeep;
    private readonly IUndoHistoryRegistry _undoHistory;
    /// <summary>
    /// Sorted with ordinal comparison, so keys that differ only by case are both kept and listed in
    /// byte order.
    /// </summary>
    private readonly SortedSet<string> _coverageIgnoredKeys;

    public ProjectManager(
        ProjectId id,
        RecycleBin libraryRecycleBin,
        LibraryManager libraryManager,
        WorkspaceManager workspaceManager,
        TimelineManager timelineManager,
        CorkboardManager corkboard,
        MapManager map,
        IMutationEvents mutationEvents,
        ProjectQuarantine quarantine,
        IEnumerable<string>? coverageIgnoredKeys = null
        ) : base(id)
    {
        // The first workspace takes the library manager's own story, off-screen and potential
        // roots, so library and workspace start out sharing the same folders. Workspaces made
        // later get new, empty SceneFolders.
        _workspaces = [new ProjectWorkspace(
            Guid.NewGuid(),
            "Story 1",
            workspaceManager,
            timelineManager,
            libraryManager.StoryScenePosition,
            libraryManager.OffScreenScenePosition,
            libraryManager.PotentialScenePosition)];
        _activeWorkspaceId = _workspaces[0].Id;
        LibraryRecycleBin = libraryRecycleBin;
        LibraryManager = libraryManager;
        MutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        // On any mutation at all, the recycle bin drops marks it considers stale, so the bin stays
        // in step with edits from every manager.
        _destructionMarkUpkeep = (mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents)))
            .Subscribe(MutationInterest.Everything, _ => libraryRecycleBin.PruneStaleMarks());
        Quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));
        Corkboard = corkboard;
        Map = map;
        // The registry is built from the managers passed in here, so the timeline manager it holds
        // is the first workspace's.
        _undoHistory = BuildUndoInfrastructure(libraryManager, corkboard, map, timelineManager);
        // A null key list gives an empty set. A blank key throws and stops construction.
        _coverageIgnoredKeys = CreateCoverageIgnoredKeys(coverageIgnoredKeys);
        UsageHistory = new UsageHistory();
        BetaFeedback = new BetaFeedbackManager();
        BetaReviewSessions = new BetaReviewSessionManager();
    }

    public ProjectManager(IMutationEvents mutationEvents)
        : this(mutationEvents, new ProjectQuarantine())
    {
    }

    /// <summary>
    /// One quarantine instance is created here and handed to the library, timeline, corkboard and
    /// map managers and to the project, so they all share it.
    /// </summary>
    private ProjectManager(IMutationEvents mutationEvents, ProjectQuarantine quarantine)
        : this(
            ProjectId.New(),
            new RecycleBin(),
            new LibraryManager(mutationEvents, quarantine),
            new WorkspaceManager(),
            new TimelineManager(mutationEvents, quarantine),
            new CorkboardManager(mutationEvents, quarantine),
            new MapManager(mutationEvents, quarantine),
            mutationEvents,
            quarantine,
            coverageIgnoredKeys: null)
    {
    }

    public static ProjectManager CreateWithStarterContent(IMutationEvents mutationEvents)
        => CreateWithStarterContent(mutationEvents, ProjectTemplate.Blank);

    public static ProjectManager CreateWithStarterContent(IMutationEvents mutationEvents, ProjectTemplate template)
    {
        // Tags must be registered first because SeedExampleCharacter looks up the Character tag
        // type and adds a trait keyed by the template's unique trait.
        var project = new ProjectManager(mutationEvents);
        // Register the template's custom tags before seeding any content.
        TemplateTagVocabulary.Register(project.LibraryManager, template);
        if (template == ProjectTemplate.Rpg)
        {
            // Only the RPG template gets this extra background note folder.
            project.LibraryManager.BackgroundNoteRoot.Items.Add(new BackgroundNoteFolder("Session Logs"));
        }
        SeedExampleCharacter(project.LibraryManager, template);
        project.SeedWorkspace(project.ActiveWorkspace, template);
        return project;
    }

    // Seeds one customized Character tag (example content + the template's unique
    // trait). The curated slots follow CuratedTraitFieldOrder.Character and are
    // matched to the tag's traits by key.
    private static void SeedExampleCharacter(LibraryManager library, ProjectTemplate template)
    {
        ExampleCharacter? character = ExampleCharacterContent(template);
        // The Blank template returns null here, so no character or tag is added.
        if (character is null)
        {
            return;
        }

        // A template that has example content must also have a unique trait. Otherwise
        // construction fails here rather than seeding a half-built tag.
        TraitKey unique = TemplateTagVocabulary.UniqueCharacterTrait(template)
            ?? throw new InvalidOperationException($"{template} has example character content but no unique trait.");
        // First throws if the registry has no Character tag type. The constructed tag is expected
        // to come with the default trait set that is looked up below.
        var tag = new Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.CharacterTag(library.Registry.Types.Items.First(type => type.Id == DefaultTagTypes.Character.Id))
        {
            Name = character.Name
        };
        // A lookup rather than a dictionary, so duplicate keys do not throw and the first trait
        // with a key wins.
        var existingTraits = tag.TraitFolder.GetAllTraits().ToLookup(trait => trait.Key.Id);
        var orderedKeys = CuratedTraitFieldOrder.Character;
        // Pairs fields with keys by position and stops at the shorter list. For example, 7 curated
        // fields against 5 ordered keys fills only the first 5 slots.
        for (var index = 0; index < character.CuratedFields.Length && index < orderedKeys.Count; index++)
        {
            Trait? trait = existingTraits[orderedKeys[index].Id].FirstOrDefault();
            // A key with no matching trait on the tag is skipped and its text is dropped.
            if (trait is not null)
            {
                trait.DisplayText = character.CuratedFields[index];
            }
        }
        tag.TraitFolder.Items.Add(new Trait(unique) { DisplayText = character.UniqueTraitText });
        // The tag is registered before it is placed in the Character folder. First throws if no
        // folder of that type exists.
        library.Registry.RegisterTag(tag);
        library.Tags.Items.First(folder => folder.Type.Id == DefaultTagTypes.Character.Id).Items.Add(tag);
    }

    // null means the template seeds no example character (blank).
    private static ExampleCharacter? ExampleCharacterContent(ProjectTemplate template) => template switch
    {
        ProjectTemplate.Blank => null,
        ProjectTemplate.Novel => new(
            "Maren Ashworth",
            [
                "A wiry runner's build, ink stains that never quite wash off her left hand, a scar through one eyebrow she won't explain.",
                "Quietly stubborn — the last one to give an opinion and the last one to change it.",
                "The younger of two sisters; everyone assumes she is the reliable one, and she has never corrected them.",
                "Wants to finish something, just once, without someone else finishing it for her.",
                "Starts the story believing competence is the same as belonging; has to learn the second one is given, not earned.",
                "Mistakes silence for strength — she can absorb almost anything without saying a word, which is not the same as being unaffected by it.",
                "She was the one who found the letter first, and never told her sister it existed."
            ],
            "The prose can sit inside her hesitation before she speaks — the sentence she almost says and swallows instead."),
        ProjectTemplate.Screenplay => new(
            "Jonah Cade",
            [
                "Broad-shouldered, a jacket two sizes too big, moves like he's braced for a hit that hasn't landed yet.",
                "Charming as a first move, evasive as a second one.",
                "The one his crew trusts to talk their way out of anything — and the one they've stopped trusting to tell them the truth.",
                "Needs one job to go exactly as planned, for once.",
                "Opens the story treating every relationship like a negotiation; the story forces him to make one unconditional choice.",
                "Always has an exit planned — including out of the people who need him to stay.",
                "He's the one who tipped off the last job that went wrong."
            ],
            "Clips his sentences short when he's lying, and only then — the tell nobody in the story has caught yet."),
        ProjectTemplate.Rpg => new(
            "Kestrel Vane",
            [
                "Travel-worn leathers, a hand that goes to a belt knife before it goes to a sword.",
                "Says little at the table until the plan falls apart, then says exactly what's needed.",
                "The party's newest member — trusted with the map, not yet trusted with the reason they're all really here.",
                "Needs coin for a debt nobody at the table knows about yet.",
                "Joins the party planning to take the first opportunity to disappear with the reward; the campaign's hook is whether the party gives them a reason to stay.",
                "Won't ask for help even when the table is offering it for free.",
                "The debt is owed to someone already seated at this table."
            ],
            "The reluctant ally — narrative shorthand for 'not yet sure whose side they're on,' with no mechanical rule attached."),
        _ => throw new ArgumentOutOfRangeException(nameof(template), template, null)
    };

    /// <summary>
    /// CuratedFields is matched by index to CuratedTraitFieldOrder.Character, so element order
    /// carries meaning.
    /// </summary>
    private sealed record ExampleCharacter(string Name, string[] CuratedFields, string UniqueTraitText);

    public ProjectWorkspace CreateWorkspaceWithStarterContent(string name, ProjectTemplate template)
    {
        // Built with its own empty scene roots and a timeline manager that shares this project's
        // events and quarantine. The entry is returned without being added to the project's
        // workspace list.
        var entry = new ProjectWorkspace(
            Guid.NewGuid(), name, new WorkspaceManager(), new TimelineManager(MutationEvents, Quarantine),
            new SceneFolder(), new SceneFolder(), new SceneFolder());
        SeedWorkspace(entry, template);
        return entry;
    }

    private void SeedWorkspace(ProjectWorkspace entry, ProjectTemplate template)
    {
        // RPG takes the branching layout and skips the linear lane built below, since
        // TemplateScenes throws for RPG.
        if (template == ProjectTemplate.Rpg)
        {
            SeedRpgWorkspace(entry);
            SeedBackgroundFocus(entry.Workspace);
            return;
        }
        var workspace = entry.Workspace;
        var templateScenes = TemplateScenes(template);
        const int sceneLength = 16;
        // Scenes sit end to end in one lane. For Novel, 6 scenes of length 16 give a width of 96
        // and positions 0, 16, …, 80. Screenplay's 7 scenes give 112, and Blank's single scene
        // gives 16.
        var laneWidth = sceneLength * templateScenes.Count;
        var lane = new Lane(laneWidth);
        var focus = new Focus(0, laneWidth, FocusType.Character);
        foreach (var (title, summary, section) in templateScenes)
        {
            // The position comes from the number of scenes already in the focus, so each scene
            // starts where the previous one ends.
            var position = focus.Scenes.Items.Count * sceneLength;
            var scene = new WorkspaceScene(position, sceneLength);
            scene.Scene.Data.Title = title;
            scene.Scene.Data.Summary = summary;
            // Only Blank seeds off-screen. Its single untitled scene lands in the off-screen root,
            // not the story root.
            scene.Scene.Data.OnScreen = template != ProjectTemplate.Blank;
            focus.Scenes.Add(scene);
            if (!scene.Scene.Data.OnScreen)
            {
                entry.OffScreenScenePosition.Items.Add(scene.Scene.Data);
                continue;
            }
            if (section is null)
            {
                entry.StoryScenePosition.Items.Add(scene.Scene.Data);
                continue;
            }
            // Section folders are created on first use and reused after that, so Novel yields
            // Beginning, Middle and Ending in the order they first appear.
            var folder = entry.StoryScenePosition.Items.Items.OfType<SceneFolder>().FirstOrDefault(item => item.Name == section);
            if (folder is null)
            {
                folder = new SceneFolder(section);
                entry.StoryScenePosition.Items.Add(folder);
            }
            folder.Items.Add(scene.Scene.Data);
        }
        lane.Focuses.Add(focus);
        workspace.Lanes.Add(lane);
        // One timestamp whose count equals the number of seeded scenes, for example 6 for Novel.
        workspace.Timestamps.Add(new Timestamp(TimestampId.New(), templateScenes.Count, new ItemColor(), string.Empty));
        // The single focus becomes the root, and every seeded scene belongs to it.
        workspace.AssignRootFocus(focus.Id);
        SeedBackgroundFocus(workspace);
    }

    /// <summary>
    /// Internal, so other code in the assembly can give a workspace the same one-lane, one-focus
    /// background. AddWorkspace uses it for new, otherwise empty workspaces.
    /// </summary>
    internal static void SeedBackgroundFocus(WorkspaceManager workspace)
    {
        // Background starts as one ordinary thread/focus.
        var backgroundLane = new Lane(16);
        backgroundLane.Focuses.Add(new Focus(0, 16, FocusType.Character));
        workspace.BackgroundLanes.Add(backgroundLane);
        // A count of 1 matches the single 16-wide background focus.
        workspace.BackgroundTimestamps.Add(new Timestamp(TimestampId.New(), 1, new ItemColor(), string.Empty));
    }

    private static void SeedRpgWorkspace(ProjectWorkspace entry)
    {
        var workspace = entry.Workspace;
        const int sceneLength = 16;
        // Each stage holds two scenes: 16 × 2 = 32. Two stages give 64 in total, and the timestamp
        // count below is 64 / 16 = 4.
        const int stageLength = sceneLength * 2;
        const int totalLength = stageLength * 2;
        var opening = new Focus(0, stageLength, FocusType.Character) { Concept = "Adventure hook" };
        // Both choice focuses start at 32, right after the 32-long opening, which makes them
        // alternatives for the same stretch.
        var diplomacy = new Focus(stageLength, stageLength, FocusType.Choice) { Concept = "Diplomatic route" };
        var direct = new Focus(stageLength, stageLength, FocusType.Choice) { Concept = "Direct route" };
        var openingFolder = new SceneFolder("Opening");
        var diplomacyFolder = new SceneFolder("Diplomatic Route");
        var directFolder = new SceneFolder("Direct Route");
        // Each focus gets scenes at start values 0 and 16, the same values in all three focuses.
        AddRpgScene(opening, openingFolder, 0, "Call to adventure", "Present the problem, the patron, and why the party cannot ignore it.");
        AddRpgScene(opening, openingFolder, sceneLength, "First discovery", "Reveal the obstacle and give the party enough information to choose an approach.");
        AddRpgScene(diplomacy, diplomacyFolder, 0, "Negotiate passage", "Offer leverage, a social complication, and a cost for peaceful access.");
        AddRpgScene(diplomacy, diplomacyFolder, sceneLength, "Earn an ally", "Reward careful play with help that changes the final situation.");
        AddRpgScene(direct, directFolder, 0, "Break through", "Put an immediate threat between the party and its objective.");
        AddRpgScene(direct, directFolder, sceneLength, "Claim the prize", "Resolve the route while leaving a consequence for the next session.");
        // Every connection is added to the opening's Outgoing and to the branch's Incoming, so the
        // link is visible from both ends.
        var toDiplomacy = new FocusConnect(opening, diplomacy);
        opening.Outgoing.Add(toDiplomacy);
        diplomacy.Incoming.Add(toDiplomacy);
        var toDirect = new FocusConnect(opening, direct);
        opening.Outgoing.Add(toDirect);
        direct.Incoming.Add(toDirect);
        // Each focus has its own lane of full total length, three lanes in all, with the opening
        // lane first.
        var winner = new Lane(totalLength);
        winner.Focuses.Add(opening);
        var diplomacyLane = new Lane(totalLength);
        diplomacyLane.Focuses.Add(diplomacy);
        var directLane = new Lane(totalLength);
        directLane.Focuses.Add(direct);
        workspace.Lanes.Add(winner);
        workspace.Lanes.Add(diplomacyLane);
        workspace.Lanes.Add(directLane);
        workspace.Timestamps.Add(new Timestamp(TimestampId.New(), totalLength / sceneLength, new ItemColor(), string.Empty));
        workspace.AssignRootFocus(opening.Id);
        // Folders are added to the story root in this order: Opening, Diplomatic Route, Direct
        // Route. No RPG scene is placed off-screen.
        entry.StoryScenePosition.Items.Add(openingFolder);
        entry.StoryScenePosition.Items.Add(diplomacyFolder);
        entry.StoryScenePosition.Items.Add(directFolder);
    }

    private static void AddRpgScene(Focus focus, SceneFolder folder, int start, string title, string summary)
    {
        // The length is 16, the same as sceneLength in SeedRpgWorkspace. Every RPG scene is
        // on-screen and filed in its route's folder.
        var scene = new WorkspaceScene(start, 16);
        scene.Scene.Data.Title = title;
        scene.Scene.Data.Summary = summary;
        scene.Scene.Data.OnScreen = true;
        focus.Scenes.Add(scene);
        folder.Items.Add(scene.Scene.Data);
    }

    private static IReadOnlyList<(string Title, string Summary, string? Section)> TemplateScenes(ProjectTemplate template) => template switch
    {
        ProjectTemplate.Blank => [(string.Empty, string.Empty, null)],
        ProjectTemplate.Novel =>
        [
            ("Opening", "Establish the ordinary world, viewpoint, and central desire.", "Beginning"),
            ("Inciting change", "Disrupt the status quo and make inaction costly.", "Beginning"),
            ("Rising action", "Escalate obstacles, choices, and consequences.", "Middle"),
            ("Crisis", "Force the hardest choice before the climax.", "Middle"),
            ("Climax", "Resolve the central dramatic question through action.", "Ending"),
            ("Resolution", "Show the new equilibrium and emotional aftermath.", "Ending")
        ],
        ProjectTemplate.Screenplay =>
        [
            ("Opening image", "A visual statement of the story's starting world.", "Act I"),
            ("Inciting incident", "The event that upsets the protagonist's life.", "Act I"),
            ("First turning point", "A choice that commits the protagonist to the story.", "Act I"),
            ("Midpoint", "A major reversal that changes the meaning or stakes.", "Act II"),
            ("All is lost", "The plan fails and the cost becomes unavoidable.", "Act II"),
            ("Climax", "The decisive confrontation and final choice.", "Act III"),
            ("Final image", "A visual answer to the opening image.", "Act III")
        ],
        ProjectTemplate.Rpg => throw new InvalidOperationException("RPG uses a branching starter graph."),
        _ => throw new ArgumentOutOfRangeException(nameof(template), template, null)
    };

    public RecycleBin LibraryRecycleBin { get; }
    public LibraryManager LibraryManager { get; }
    /// <summary>
    /// Both this and TimelineManager follow the active workspace, so they return different managers
    /// after SetActiveWorkspace.
    /// </summary>
    public WorkspaceManager WorkspaceManager => ActiveWorkspace.Workspace;
    public IReadOnlyList<ProjectWorkspace> Workspaces => _workspaces;
    /// <summary>
    /// First throws if the stored id no longer matches any entry, which is why RemoveWorkspace
    /// resets the active workspace.
    /// </summary>
    public ProjectWorkspace ActiveWorkspace => _workspaces.First(workspace => workspace.Id == ActiveWorkspaceId);
    /// <summary>
    /// An empty stored id means no workspace was ever chosen, so the first workspace counts as
    /// active. The constructor stores the first workspace's id, so reordering never changes it.
    /// </summary>
    public Guid ActiveWorkspaceId => _activeWorkspaceId == Guid.Empty ? _workspaces[0].Id : _activeWorkspaceId;
    public bool IsSeriesEnabled { get; private set; }
    public IMutationEvents MutationEvents { get; }
    public ProjectQuarantine Quarantine { get; }
    public TimelineManager TimelineManager => ActiveWorkspace.TimelineManager;

    public void LoadWorkspaces(IEnumerable<ProjectWorkspace> workspaces, Guid activeWorkspaceId, bool seriesEnabled)
    {
        // Every check runs before the list is cleared, so a rejected load leaves the current
        // workspaces, the active id and the library roots as they were.
        var values = workspaces?.ToList() ?? throw new ArgumentNullException(nameof(workspaces));
        // An empty sequence or any repeated id is rejected. For example, ids [a, b, a] give 2
        // distinct values against a count of 3.
        if (values.Count == 0 || values.Select(item => item.Id).Distinct().Count() != values.Count)
        {
            throw new ArgumentException("A project requires distinct workspace entries.", nameof(workspaces));
        }
        RequireDistinctWorkspaceSceneRoots(values, nameof(workspaces));
        if (values.All(item => item.Id != activeWorkspaceId))
        {
            throw new ArgumentException("The active workspace must belong to the project.", nameof(activeWorkspaceId));
        }
        _workspaces.Clear();
        _workspaces.AddRange(values);
        _activeWorkspaceId = activeWorkspaceId;
        IsSeriesEnabled = seriesEnabled;
        // Points the library's scene positions at the new active workspace's roots, the same step
        // that SetActiveWorkspace performs.
        LibraryManager.SetScenePositions(
            ActiveWorkspace.StoryScenePosition,
            ActiveWorkspace.OffScreenScenePosition,
            ActiveWorkspace.PotentialScenePosition);
    }

    public void SetSeriesEnabled(bool enabled) => IsSeriesEnabled = enabled;

    public ProjectWorkspace AddWorkspace(string name)
    {
        // The new entry gets empty, fresh scene roots, so it cannot share identities with existing
        // workspaces and no distinct-root check is needed.
        var entry = new ProjectWorkspace(
            Guid.NewGuid(),
            name,
            new WorkspaceManager(),
            new TimelineManager(MutationEvents, Quarantine),
            new SceneFolder(),
            new SceneFolder(),
            new SceneFolder());
        SeedBackgroundFocus(entry.Workspace);
        _workspaces.Add(entry);
        // Adding a second workspace in any way turns series mode on. Removing workspaces never
        // turns it off.
        IsSeriesEnabled = true;
        return entry;
    }

    /// <summary>
    /// Unlike the name-based overload, this one adds the entry as given and does not seed a
    /// background focus.
    /// </summary>
    public void AddWorkspace(ProjectWorkspace entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (_workspaces.Any(item => item.Id == entry.Id))
        {
            throw new ArgumentException("Duplicate workspace id.");
        }
        RequireDistinctWorkspaceSceneRoots(_workspaces.Append(entry), nameof(entry));
        _workspaces.Add(entry);
        IsSeriesEnabled = true;
    }

    public void InsertWorkspace(int index, ProjectWorkspace entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // index equal to Count is allowed and appends. Count + 1 throws.
        if (index < 0 || index > _workspaces.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        if (_workspaces.Any(item => item.Id == entry.Id))
        {
            throw new ArgumentException("Duplicate workspace id.");
        }
        // The root check looks only at membership, so the sequence is built with Append while the
        // real position comes from Insert.
        RequireDistinctWorkspaceSceneRoots(_workspaces.Append(entry), nameof(entry));
        _workspaces.Insert(index, entry);
        IsSeriesEnabled = true;
    }

    public void MoveWorkspace(Guid id, int destinationIndex)
    {
        // The destination must be an existing index, because after RemoveAt the list is one
        // shorter. For example, with 3 entries, moving index 0 to 2 removes it and then inserts it
        // at 2, the new end.
        if (destinationIndex < 0 || destinationIndex >= _workspaces.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(destinationIndex));
        }
        var workspace = _workspaces.FirstOrDefault(item => item.Id == id) ?? throw new ArgumentException("Unknown workspace.", nameof(id));
        var source = _workspaces.IndexOf(workspace);
        if (source == destinationIndex)
        {
            return;
        }
        _workspaces.RemoveAt(source);
        _workspaces.Insert(destinationIndex, workspace);
    }

    public void RemoveWorkspace(Guid id)
    {
        // Checked before the id lookup, so removing from a one-entry list throws even for an
        // unknown id.
        if (_workspaces.Count == 1)
        {
            throw new InvalidOperationException("A project requires one workspace.");
        }
        var workspace = _workspaces.FirstOrDefault(item => item.Id == id) ?? throw new ArgumentException("Unknown workspace.", nameof(id));
        // Read before removal, since ActiveWorkspaceId would stay on the removed id and
        // ActiveWorkspace would then fail.
        var wasActive = ActiveWorkspaceId == id;
        _workspaces.Remove(workspace);
        if (wasActive)
        {
            // The first remaining workspace becomes active, and the library is repointed at its
            // roots.
            SetActiveWorkspace(_workspaces[0].Id);
        }
    }

    public void SetActiveWorkspace(Guid id)
    {
        if (_workspaces.All(item => item.Id != id))
        {
            throw new ArgumentException("Unknown workspace.", nameof(id));
        }
        _activeWorkspaceId = id;
        // Keeps the library's scene positions bound to the roots of whichever workspace is active.
        LibraryManager.SetScenePositions(ActiveWorkspace.StoryScenePosition, ActiveWorkspace.OffScreenScenePosition, ActiveWorkspace.PotentialScenePosition);
    }

    public void RenameWorkspace(Guid id, string name)
        => (_workspaces.FirstOrDefault(item => item.Id == id) ?? throw new ArgumentException("Unknown workspace.", nameof(id))).Rename(name);

    /// <summary>
    /// Gathers three root ids per workspace and requires all of them to differ, both within one
    /// workspace and across workspaces. For example, two workspaces give 6 ids, and any repeat
    /// throws.
    /// </summary>
    private static void RequireDistinctWorkspaceSceneRoots(IEnumerable<ProjectWorkspace> workspaces, string parameterName)
    {
        var ids = workspaces
            .SelectMany(workspace => new[]
            {
                workspace.StoryScenePosition.Id.Value,
                workspace.OffScreenScenePosition.Id.Value,
                workspace.PotentialScenePosition.Id.Value
            })
            .ToArray();
        if (ids.Length != ids.Distinct().Count())
        {
            throw new ArgumentException("Workspace scene roots must have distinct identities.", parameterName);
        }
    }

    public CorkboardManager Corkboard { get; }
    public MapManager Map { get; }
    /// <summary>
    /// Exposes the registry built at construction, which holds the library, corkboard, map and
    /// first-workspace timeline command managers.
    /// </summary>
    public IUndoHistoryRegistry UndoHistory => _undoHistory;

    private static IUndoHistoryRegistry BuildUndoInfrastructure(
        LibraryManager libraryManager,
        CorkboardManager corkboard,
        MapManager map,
        TimelineManager timelineManager)
    {
        var registry = new UndoHistoryRegistry();
        registry.Register(libraryManager.CommandManager);
        registry.Register(corkboard.CommandManager);
        registry.Register(map.CommandManager);
        registry.Register(timelineManager.CommandManager);
        return registry;
    }

    public IReadOnlyCollection<string> CoverageIgnoredKeys => _coverageIgnoredKeys;

    public void ReplaceCoverageIgnoredKeys(IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // The replacement is built and validated first, so a blank key throws before the current
        // set is cleared and the old keys survive.
        var replacement = CreateCoverageIgnoredKeys(keys);
        _coverageIgnoredKeys.Clear();
        _coverageIgnoredKeys.UnionWith(replacement);
    }

    private static SortedSet<string> CreateCoverageIgnoredKeys(IEnumerable<string>? keys)
    {
        // Duplicates collapse. For example, ["b", "a", "b"] becomes the set {a, b}.
        var values = new SortedSet<string>(StringComparer.Ordinal);
        if (keys is null)
        {
            return values;
        }
        foreach (var key in keys)
        {
            // A null, empty or whitespace-only key rejects the whole input.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Coverage ignore keys cannot be blank.", nameof(keys));
            }
            values.Add(key);
        }
        return values;
    }

    public UsageHistory UsageHistory { get; }
    public BetaFeedbackManager BetaFeedback { get; }
    public BetaReviewSessionManager BetaReviewSessions { get; }
}
