/*
 * Keeps the library's folder trees for tags, trait keys, scenes, background notes, assets and the
 * metric, marker and outcome definitions in line with the registries that hold the actual items.
 * The convenience constructor first adds every registered item to its tree and then moves the
 * default items into named folders. After that, asset registration, trait-key changes and the
 * lookups all work on that shared state. Most lookups go through one recursive search over a
 * folder tree, with a different match test and child selector for each kind of folder.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Library
{
    /// <summary>
    /// Owns the tag roots and the shared tag registry.
    /// </summary>
    public partial class LibraryManager : ICloneable<LibraryManager>
    {
        /// <summary>
        /// Sink for change notifications; RegisterAsset publishes through it, and CloneShallow
        /// passes the same instance on, so a clone reports to the same listeners.
        /// </summary>
        private readonly IMutationEvents _mutationEvents;

        public IMutationEvents MutationEvents => _mutationEvents;

        /// <summary>
        /// Builds a new instance from fresh registries, an empty tag-folder track and fresh folder
        /// roots, then passes the given events sink and optional quarantine on to the full
        /// constructor.
        /// </summary>
        public LibraryManager(IMutationEvents mutationEvents, ProjectQuarantine? quarantine = null) : this(new TagRegistry(), TrackFactory.NewIdentityStack<TagFolder>(), new TraitKeyFolder("root"), new SceneFolder(), new SceneFolder(), new SceneFolder(), new BackgroundNoteFolder(), new AssetFolder("Images", AssetKind.Image), new AssetFolder("Icons", AssetKind.Icon), new LibraryDefinitionFolder("Metrics", LibraryDefinitionKind.Metric), new LibraryDefinitionFolder("Markers", LibraryDefinitionKind.Marker), new LibraryDefinitionFolder("Outcomes", LibraryDefinitionKind.Outcome), new MetricRegistry(), new MarkerRegistry(), new OutcomeRegistry(), mutationEvents, quarantine)
        {
            // Order matters. The sync calls put every registered item at the top of its root
            // before the Organize calls run. Those calls use Single to find each default id among
            // the root's direct items, so running them first would throw.
            SyncTagRootsWithRegistry();
            SyncTraitRootWithRegistry();
            SyncDefinitionRootsWithRegistries();
            OrganizeDefaultTraits();
            OrganizeDefaultDefinitions();
        }


        public TagRegistry Registry { get; }
        public IdentityTrack<TagFolder> Tags { get; }

        public SceneFolder StoryScenePosition { get; private set; }
        public SceneFolder OffScreenScenePosition { get; private set; }
        public SceneFolder PotentialScenePosition { get; private set; }

        /// <summary>
        /// Replaces all three scene roots at once; a null argument throws before that field is
        /// assigned, but any fields set before it stay replaced.
        /// </summary>
        public void SetScenePositions(SceneFolder storyRoot, SceneFolder offScreenRoot, SceneFolder potentialSceneRoot)
        {
            StoryScenePosition = storyRoot ?? throw new ArgumentNullException(nameof(storyRoot));
            OffScreenScenePosition = offScreenRoot ?? throw new ArgumentNullException(nameof(offScreenRoot));
            PotentialScenePosition = potentialSceneRoot ?? throw new ArgumentNullException(nameof(potentialSceneRoot));
        }

        /// <summary>
        /// Picks the tree for the scene: the story root when OnScreen is true, otherwise the
        /// off-screen root. The potential-scene root is never returned here.
        /// </summary>
        public SceneFolder ScenePositionFor(SceneData sceneData)
        {
            ArgumentNullException.ThrowIfNull(sceneData);
            return sceneData.OnScreen ? StoryScenePosition : OffScreenScenePosition;
        }

        public BackgroundNoteFolder BackgroundNoteRoot { get; }

        public AssetFolder ImageAssetRoot { get; }
        public AssetFolder IconAssetRoot { get; }


        public LibraryDefinitionFolder MetricRoot { get; }
        public LibraryDefinitionFolder MarkerRoot { get; }
        public LibraryDefinitionFolder OutcomeRoot { get; }


        public MetricRegistry MetricRegistry { get; }
        public MarkerRegistry MarkerRegistry { get; }
        public OutcomeRegistry OutcomeRegistry { get; }

        public TraitKeyFolder TraitRoot { get; }

        public TraitFilterPresetRegistry TraitFilterPresets { get; }



        /// <summary>
        /// Adds a folder for each tag type that has no folder with the same type id yet. Existing
        /// folders are kept even if their type is no longer registered, so this only ever adds.
        /// </summary>
        private void SyncTagRootsWithRegistry()
        {
            foreach (TagType type in Registry.Types.Items)
            {
                // All returns true on an empty track, so the first run adds one folder for every
                // registered type.
                if (Tags.Items.All(folder => folder.Type.Id != type.Id))
                {
                    Tags.Add(new TagFolder(type.Name, type));
                }
            }
        }

        public CommandManager CommandManager { get; }

        public IdentityTrack<ImageAsset> Assets { get; }

        public LibraryQueryCache QueryCache { get; }

        /// <summary>
        /// Builds a new manager from cloned registries and folder trees, with no quarantine, and
        /// then copies the assets and the trait filter presets.
        /// </summary>
        public LibraryManager CloneShallow()
        {
            LibraryManager clone = new LibraryManager(Registry.CloneShallow(), Tags.CloneShallow(), TraitRoot.CloneShallow(), StoryScenePosition.CloneShallow(), OffScreenScenePosition.CloneShallow(), PotentialScenePosition.CloneShallow(), BackgroundNoteRoot.CloneShallow(), ImageAssetRoot.CloneTreeShallowLeaves(), IconAssetRoot.CloneTreeShallowLeaves(), MetricRoot.CloneTreeShallowLeaves(), MarkerRoot.CloneTreeShallowLeaves(), OutcomeRoot.CloneTreeShallowLeaves(), MetricRegistry.CloneShallow(), MarkerRegistry.CloneShallow(), OutcomeRegistry.CloneShallow(), _mutationEvents, null);
            // The clone's asset track gets the same ImageAsset instances, so ResolveAsset and
            // RenameAsset on the clone act on objects the original also holds.
            foreach (ImageAsset asset in Assets.Items)
            {
                clone.Assets.Add(asset);
            }

			clone.TraitFilterPresets.LoadPresets(TraitFilterPresets.Presets);
            return clone;
        }

        /// <summary>
        /// Maps a definition kind to its root folder; any value other than Metric, Marker or
        /// Outcome throws ArgumentOutOfRangeException.
        /// </summary>
        public LibraryDefinitionFolder RootFor(LibraryDefinitionKind kind)
        {
            return kind switch
            {
                LibraryDefinitionKind.Metric => MetricRoot,
                LibraryDefinitionKind.Marker => MarkerRoot,
                LibraryDefinitionKind.Outcome => OutcomeRoot,
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
            };
        }

        /// <summary>
        /// Searches the metric, marker and outcome trees in that order and returns the first folder
        /// with this id, or null if none has it.
        /// </summary>
        public LibraryDefinitionFolder? FindDefinitionFolder(LibraryDefinitionFolderId folderId)
        {
            foreach (LibraryDefinitionFolder root in DefinitionRoots())
            {
                LibraryDefinitionFolder? match = FindInTree(root, folder => folder.Id == folderId, folder => folder.Items.Items.OfType<LibraryDefinitionFolder>());
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first folder, searching metric, marker and outcome trees in that order,
        /// whose direct items include the id. A root counts too, so a definition at top level
        /// yields its root.
        /// </summary>
        public LibraryDefinitionFolder? FindContainingDefinitionFolder(Guid itemId)
        {
            foreach (LibraryDefinitionFolder root in DefinitionRoots())
            {
                LibraryDefinitionFolder? match = FindInTree(root, folder => folder.Items.Contains(itemId), folder => folder.Items.Items.OfType<LibraryDefinitionFolder>());
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Only adds definitions that are missing from their tree; entries whose definitions are no
        /// longer in the registry stay in the tree.
        /// </summary>
        internal void SyncDefinitionRootsWithRegistries()
        {
            EnsureDefinitionsRepresented(MetricRoot, MetricRegistry.Keys.Items);
            EnsureDefinitionsRepresented(MarkerRoot, MarkerRegistry.Keys.Items);
            EnsureDefinitionsRepresented(OutcomeRoot, OutcomeRegistry.Keys.Items);
        }

        /// <summary>
        /// Groups the default definitions into named folders under each root. Every listed id must
        /// still be a direct child of its root, so this can run only once, on a fresh tree.
        /// </summary>
        private void OrganizeDefaultDefinitions()
        {
            AddDefaultFolder(MetricRoot, "Story Shape", MetricRegistry.DefaultTensionId, MetricRegistry.DefaultPacingId);
            AddDefaultFolder(MetricRoot, "Reader Experience", MetricRegistry.DefaultEngagementId, MetricRegistry.DefaultClarityId);
            AddDefaultFolder(MarkerRoot, "Structure", MarkerRegistry.DefaultSetupId, MarkerRegistry.DefaultIncitingIncidentId, MarkerRegistry.DefaultTurnId, MarkerRegistry.DefaultMidpointId, MarkerRegistry.DefaultRevealId, MarkerRegistry.DefaultClimaxId, MarkerRegistry.DefaultResolutionId, MarkerRegistry.DefaultTransitionId);
            AddDefaultFolder(MarkerRoot, "Conflict & Response", MarkerRegistry.DefaultConflictId, MarkerRegistry.DefaultReactionId);
            AddDefaultFolder(OutcomeRoot, "Character Change", OutcomeRegistry.DefaultDiesId, OutcomeRegistry.DefaultLeavesId, OutcomeRegistry.DefaultInjuredId, OutcomeRegistry.DefaultHealedId, OutcomeRegistry.DefaultLearnedTruthId);
            AddDefaultFolder(OutcomeRoot, "Relationships", OutcomeRegistry.DefaultLostRelationshipId, OutcomeRegistry.DefaultNewRelationshipId, OutcomeRegistry.DefaultBetrayedId);
        }

        /// <summary>
        /// Builds the default trait-key hierarchy. Child folders such as Appearance sit under
        /// Identity, while Magic goes straight under the root. A folder can hold keys directly, as
        /// Relationships does.
        /// </summary>
        private void OrganizeDefaultTraits()
        {
            TraitKeyFolder identity = AddDefaultTraitFolder(TraitRoot, "Identity");
            AddDefaultTraitFolder(identity, "Appearance", DefaultTraitKeys.Description.Id);
            AddDefaultTraitFolder(identity, "Personality", DefaultTraitKeys.Personality.Id, DefaultTraitKeys.Flaws.Id, DefaultTraitKeys.Fears.Id, DefaultTraitKeys.Health.Id);
            AddDefaultTraitFolder(identity, "Voice", DefaultTraitKeys.Mannerisms.Id);

            TraitKeyFolder relationships = AddDefaultTraitFolder(TraitRoot, "Relationships", DefaultTraitKeys.Relationships.Id);
            AddDefaultTraitFolder(relationships, "Family", DefaultTraitKeys.Spouse.Id, DefaultTraitKeys.Sibling.Id, DefaultTraitKeys.Parent.Id);
            AddDefaultTraitFolder(relationships, "Friends", DefaultTraitKeys.Friend.Id);
            AddDefaultTraitFolder(relationships, "Enemies", DefaultTraitKeys.Rival.Id);
            AddDefaultTraitFolder(relationships, "Romance", DefaultTraitKeys.LoveInterest.Id);
            AddDefaultTraitFolder(relationships, "Work", DefaultTraitKeys.Occupation.Id, DefaultTraitKeys.Reputation.Id);

            TraitKeyFolder world = AddDefaultTraitFolder(TraitRoot, "World");
            AddDefaultTraitFolder(world, "Places", DefaultTraitKeys.PartOf.Id, DefaultTraitKeys.Culture.Id, DefaultTraitKeys.Atmosphere.Id, DefaultTraitKeys.History.Id);
            AddDefaultTraitFolder(world, "Possessions", DefaultTraitKeys.Resources.Id, DefaultTraitKeys.MagicalProperties.Id, DefaultTraitKeys.Condition.Id);
            AddDefaultTraitFolder(world, "Factions", DefaultTraitKeys.Leadership.Id, DefaultTraitKeys.Membership.Id);
            AddDefaultTraitFolder(TraitRoot, "Magic", DefaultTraitKeys.PowerSource.Id, DefaultTraitKeys.Limitations.Id);

            TraitKeyFolder authorship = AddDefaultTraitFolder(TraitRoot, "Craft");
            AddDefaultTraitFolder(authorship, "Function", DefaultTraitKeys.RoleInStory.Id, DefaultTraitKeys.Motivation.Id);
            AddDefaultTraitFolder(authorship, "Interior", DefaultTraitKeys.Secrets.Id, DefaultTraitKeys.CharacterArc.Id);
        }

        /// <summary>
        /// Creates the folder, moves each listed key into it and attaches it to the given parent.
        /// The keys are always taken from the direct items of TraitRoot, not from the parent, so a
        /// key already moved into another folder cannot be listed again.
        /// </summary>
        private TraitKeyFolder AddDefaultTraitFolder(TraitKeyFolder parent, string name, params TraitKeyId[] traitKeyIds)
        {
            TraitKeyFolder folder = new(name);
            foreach (TraitKeyId traitKeyId in traitKeyIds)
            {
                // Single throws InvalidOperationException if the key is not a direct child of
                // TraitRoot or appears there more than once.
                ITraitKeyItem item = TraitRoot.Items.Items.Single(item => item.Id == traitKeyId.Value);
                TraitRoot.Items.Remove(item);
                folder.Items.Add(item);
            }
            // The folder is attached after its keys are moved, so an exception above leaves the
            // folder unattached while keys moved before it stay removed from the root.
            parent.Items.Add(folder);
            return folder;
        }

        /// <summary>
        /// Same move-into-folder step as for trait keys, for one definition root; the new folder
        /// takes the root's kind and is always added directly under that root.
        /// </summary>
        private static void AddDefaultFolder(LibraryDefinitionFolder root, string name, params Guid[] definitionIds)
        {
            LibraryDefinitionFolder folder = new(name, root.Kind);
            foreach (Guid definitionId in definitionIds)
            {
                ILibraryDefinitionExplore item = root.Items.Items.Single(item => item.Id == definitionId);
                root.Items.Remove(item);
                folder.Items.Add(item);
            }

            root.Items.Add(folder);
        }

        private IEnumerable<LibraryDefinitionFolder> DefinitionRoots()
        {
            yield return MetricRoot;
            yield return MarkerRoot;
            yield return OutcomeRoot;
        }

        /// <summary>
        /// Collects the ids already present under the root, as GetAllItems reports them. Each
        /// registry definition not among them is appended at the root's top level. Duplicate
        /// definitions in the registry input would each be added, since the set is not updated
        /// inside the loop.
        /// </summary>
        private static void EnsureDefinitionsRepresented<T>(LibraryDefinitionFolder root, IReadOnlyList<T> definitions) where T : class, ILibraryDefinitionExplore
        {
            HashSet<Guid> representedIds = root.GetAllItems().Select(item => item.Id).ToHashSet();
            foreach (T definition in definitions)
            {
                if (!representedIds.Contains(definition.Id))
                {
                    root.Items.Add(definition);
                }
            }
        }

        public IReadOnlyList<ImageAsset> GetAllAssets() => Assets.Items;

        /// <summary>
        /// Adding the same instance a second time does nothing and publishes nothing. A different
        /// instance with an already registered id throws in FindRegisteredAsset.
        /// </summary>
        internal void RegisterAsset(ImageAsset asset)
        {
            ArgumentNullException.ThrowIfNull(asset);
            if (FindRegisteredAsset(asset) is not null)
            {
                return;
            }

            // A new asset goes into the flat asset track and into the top level of the folder tree
            // chosen by its kind. Only then is a structure and lifecycle change published.
            Assets.Add(asset);
            RootFor(asset.Kind).Items.Add(asset);
            _mutationEvents.Publish(ChangeSet.Create(EntityKinds.Asset, ChangeAspects.Structure | ChangeAspects.Lifecycle));
        }

        /// <summary>
        /// Icon maps to the icon root; every other kind, including any value added later, falls
        /// back to the image root.
        /// </summary>
        public AssetFolder RootFor(AssetKind kind)
        {
            return kind switch
            {
                AssetKind.Icon => IconAssetRoot,
                _ => ImageAssetRoot,
            };
        }

        /// <summary>
        /// Searches the image tree first and the icon tree only when the image tree has no match.
        /// </summary>
        public AssetFolder? FindAssetFolder(AssetFolderId folderId)
        {
            AssetFolder? match = FindInTree(ImageAssetRoot, folder => folder.Id == folderId, folder => folder.Items.Items.OfType<AssetFolder>());
            match ??= FindInTree(IconAssetRoot, folder => folder.Id == folderId, folder => folder.Items.Items.OfType<AssetFolder>());
            return match;
        }

        public AssetFolder? FindContainingAssetFolder(Guid itemId)
        {
            AssetFolder? match = FindInTree(ImageAssetRoot, folder => folder.Items.Contains(itemId), folder => folder.Items.Items.OfType<AssetFolder>());
            match ??= FindInTree(IconAssetRoot, folder => folder.Items.Contains(itemId), folder => folder.Items.Items.OfType<AssetFolder>());
            return match;
        }

        /// <summary>
        /// Unlike RegisterAsset, this adds the asset only to the flat track: it neither places it
        /// in a folder tree nor publishes a change. It keeps the same duplicate-id check.
        /// </summary>
        internal void RestoreLoadedAsset(ImageAsset asset)
        {
            ArgumentNullException.ThrowIfNull(asset);
            if (FindRegisteredAsset(asset) is null)
            {
                Assets.Add(asset);
            }
        }

        public ImageAsset ResolveAsset(AssetId assetId)
        {
            if (!Assets.Contains(assetId.Value))
            {
                throw new HighLevelValidateException($"Asset '{assetId.Value:D}' is not registered in this library.");
            }

            // Registry look-ups should preserve shared-object identity rather than
            // return detached snapshots.
            return Assets.GetById(assetId.Value);
        }

        /// <summary>
        /// Changes the name on the shared registered instance, so every holder of that object sees
        /// it. An unknown id throws through ResolveAsset, and no change is published.
        /// </summary>
        public void RenameAsset(AssetId assetId, string displayName)
        {
            ResolveAsset(assetId).DisplayName = displayName;
        }

        /// <summary>
        /// Returns null for an unknown id and the registered object when the candidate is that same
        /// instance. Equal ids on two different objects throw, so each id maps to exactly one
        /// object.
        /// </summary>
        private ImageAsset? FindRegisteredAsset(ImageAsset candidate)
        {
            if (!Assets.Contains(candidate.Id.Value))
            {
                return null;
            }

            ImageAsset registered = Assets.GetById(candidate.Id.Value);
            if (!ReferenceEquals(registered, candidate))
            {
                throw new InvalidOperationException($"Distinct image assets share id '{candidate.Id.Value:D}'.");
            }

            return registered;
        }


        /// <summary>
        /// Builds a fresh dictionary on every call; ToDictionary throws ArgumentException if two
        /// registry tags share an id.
        /// </summary>
        public Dictionary<Guid, BaseTag> TagsById()
        {
            return Registry.Tags.Items.ToDictionary(tag => tag.Id.Value);
        }

        /// <summary>
        /// Allows at most one folder per tag type, compared with Equals. A duplicate throws before
        /// anything changes. A given index inserts at that position, otherwise the folder is
        /// appended.
        /// </summary>
        public void AddTagFolder(TagFolder tagFolder, int? addIndex = null)
        {
            if (Tags.Items.Any(t => t.Type.Equals(tagFolder.Type)))
            {
                throw new Exception($"Tag folder for given type {tagFolder.Type.Name} already exists");
            }

            if (addIndex != null)
            {
                this.Tags.Insert(addIndex!.Value, tagFolder);
            }
            else
            {
                Tags.Add(tagFolder);
            }
        }

        /// <summary>
        /// A key that IsTraitKeyPresent reports as present, wherever it sits, is left in place.
        /// Otherwise it is appended to the top level of TraitRoot.
        /// </summary>
        public void EnsureTraitKeyRepresented(TraitKey key)
        {
            if (TraitRoot.IsTraitKeyPresent(key))
            {
                return;
            }

            TraitRoot.Items.Add(key);
        }

        /// <summary>
        /// Removes every entry with this key id from the whole trait tree; folders that end up
        /// empty are kept.
        /// </summary>
        public void RemoveTraitKeyRepresentation(TraitKey key)
        {
            RemoveTraitKeyFromFolder(TraitRoot, key.Id);
        }

        /// <summary>
        /// First drops keys from anywhere in the tree when their id is not registered, then appends
        /// missing registered keys at the root. Keys the user has moved into folders keep their
        /// place.
        /// </summary>
        public void SyncTraitRootWithRegistry()
        {
            HashSet<TraitKeyId> registeredKeyIds = Registry.TraitKeys.Items.Select(registeredKey => registeredKey.Id).ToHashSet();
            RemoveUnregisteredKeysFromFolder(TraitRoot, registeredKeyIds);

            foreach (TraitKey key in Registry.TraitKeys.Items)
            {
                EnsureTraitKeyRepresented(key);
            }
        }

        /// <summary>
        /// Walks the tree depth first, removing matching keys and recursing into subfolders;
        /// folders themselves are never removed.
        /// </summary>
        private static void RemoveTraitKeysWhere(TraitKeyFolder folder, Func<TraitKey, bool> shouldRemove)
        {
            // Iterates over a ToList snapshot, so removing an item does not change the collection
            // being enumerated.
            foreach (ITraitKeyItem item in folder.Items.Items.ToList())
            {
                if (item is TraitKey key && shouldRemove(key))
                {
                    folder.Items.Remove(key);
                    continue;
                }

                if (item is TraitKeyFolder childFolder)
                {
                    RemoveTraitKeysWhere(childFolder, shouldRemove);
                }
            }
        }

        private static void RemoveTraitKeyFromFolder(TraitKeyFolder folder, TraitKeyId keyId)
        {
            RemoveTraitKeysWhere(folder, key => key.Id == keyId);
        }

        private static void RemoveUnregisteredKeysFromFolder(TraitKeyFolder folder, HashSet<TraitKeyId> registeredKeyIds)
        {
            RemoveTraitKeysWhere(folder, key => !registeredKeyIds.Contains(key.Id));
        }


        /// <summary>
        /// Tries each tag root in order. Select is lazy, so FirstOrDefault stops at the first root
        /// whose tree contains the item and the later roots are not searched.
        /// </summary>
        public TagFolder? FindContainingFolder(Guid itemId)
        {
            return Tags.Items
                .Select(root => FindContainingFolder(root, itemId))
                .FirstOrDefault(found => found is not null);
        }


        public TagFolder? FindFolder(TagFolderId folderId)
        {
            return Tags.Items
                .Select(root => FindFolder(root, folderId))
                .FirstOrDefault(found => found is not null);
        }


        /// <summary>
        /// Returns the top-level tag folder whose tree holds the item, not the nested folder that
        /// holds it directly.
        /// </summary>
        public TagFolder? FindOwningRoot(Guid itemId)
        {
            return Tags.Items.FirstOrDefault(root => FindContainingFolder(root, itemId) is not null);
        }

        private static TagFolder? FindContainingFolder(TagFolder folder, Guid itemId)
        {
            return FindInTree(folder, f => f.Items.Contains(itemId), f => f.Items.Items.OfType<TagFolder>());
        }

        private static TagFolder? FindFolder(TagFolder folder, TagFolderId folderId)
        {
            return FindInTree(folder, f => f.Id == folderId, f => f.Items.Items.OfType<TagFolder>());
        }


        public TraitKeyFolder? FindTraitKeyFolder(TraitKeyFolderId folderId)
        {
            return FindTraitKeyFolder(TraitRoot, folderId);
        }

        public TraitKeyFolder? FindContainingTraitKeyFolder(TraitKeyId keyId)
        {
            return FindContainingTraitKeyFolder(TraitRoot, keyId);
        }

        public TraitKeyFolder? FindContainingTraitKeyFolder(TraitKeyFolderId folderId)
        {
            return FindContainingTraitKeyFolder(TraitRoot, folderId);
        }

        /// <summary>
        /// Gives the name of the folder that directly holds the key, or null when the key sits
        /// directly under TraitRoot or is not in the tree. With the default layout, Flaws yields
        /// Personality and not Identity, because only the immediate folder counts.
        /// </summary>
        public string? DefaultTraitPlacementFolderName(TraitKey key)
        {
            ArgumentNullException.ThrowIfNull(key);

            TraitKeyFolder? containingFolder = FindContainingTraitKeyFolder(key.Id);
            return containingFolder is not null && containingFolder != TraitRoot
                ? containingFolder.Name
                : null;
        }

        /// <summary>
        /// Turns keys into a new trait tree that is at most one level deep, grouping by the name
        /// DefaultTraitPlacementFolderName returns. Folders appear in the order of each name's
        /// first key. Folders with the same name in different branches merge into one.
        /// </summary>
        public TraitFolder BuildDefaultTraitFolder(string rootName, IEnumerable<TraitKey> keysInOrder)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(rootName);
            ArgumentNullException.ThrowIfNull(keysInOrder);

            TraitFolder root = new(rootName);
            Dictionary<string, TraitFolder> folders = new();
            // Example with the default layout: Personality, Description, Flaws yields a
            // Personality folder holding the Personality and Flaws traits, followed by an
            // Appearance folder holding Description.
            foreach (TraitKey key in keysInOrder)
            {
                TraitFolder parentFolder = root;
                string? folderName = DefaultTraitPlacementFolderName(key);
                if (folderName is not null)
                {
                    if (!folders.TryGetValue(folderName, out TraitFolder? folder))
                    {
                        folder = new TraitFolder(folderName);
                        folders.Add(folderName, folder);
                        root.Items.Add(folder);
                    }

                    parentFolder = folder;
                }

                // Keys without a placement folder become traits directly under the root, in input
                // order among the folders.
                parentFolder.Items.Add(new Trait(key));
            }

            return root;
        }

        private static TraitKeyFolder? FindTraitKeyFolder(TraitKeyFolder folder, TraitKeyFolderId folderId)
        {
            return FindInTree(folder, f => f.Id == folderId, f => f.Items.Items.OfType<TraitKeyFolder>());
        }

        private static TraitKeyFolder? FindContainingTraitKeyFolder(TraitKeyFolder folder, TraitKeyId keyId)
        {
            return FindInTree(folder, f => f.Items.Contains(keyId.Value), f => f.Items.Items.OfType<TraitKeyFolder>());
        }

        /// <summary>
        /// Finds the parent of a trait-key folder. A search for TraitRoot's own id returns null,
        /// since no folder in the tree contains it.
        /// </summary>
        private static TraitKeyFolder? FindContainingTraitKeyFolder(TraitKeyFolder folder, TraitKeyFolderId folderId)
        {
            return FindInTree(folder, f => f.Items.Contains(folderId.Value), f => f.Items.Items.OfType<TraitKeyFolder>());
        }

        /// <summary>
        /// Depth-first pre-order search: the folder itself is tested before its children, and the
        /// first match in child order wins. Returns null when nothing matches. Recursion goes as
        /// deep as the folders are nested.
        /// </summary>
        private static TFolder? FindInTree<TFolder>(TFolder root, Func<TFolder, bool> matches, Func<TFolder, IEnumerable<TFolder>> getChildren) where TFolder : class
        {
            if (matches(root))
            {
                return root;
            }

            foreach (TFolder child in getChildren(root))
            {
                TFolder? match = FindInTree(child, matches, getChildren);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the story, off-screen and potential scene trees in that order and returns the
        /// first match.
        /// </summary>
        public SceneFolder? FindContainingSceneFolder(Guid itemId)
        {
            return FindInTree(StoryScenePosition, f => f.Items.Contains(itemId), f => f.Items.Items.OfType<SceneFolder>())
                ?? FindInTree(OffScreenScenePosition, f => f.Items.Contains(itemId), f => f.Items.Items.OfType<SceneFolder>())
                ?? FindInTree(PotentialScenePosition, f => f.Items.Contains(itemId), f => f.Items.Items.OfType<SceneFolder>());
        }

        public SceneFolder? FindSceneFolder(SceneFolderId folderId)
        {
            return FindInTree(StoryScenePosition, f => f.Id == folderId, f => f.Items.Items.OfType<SceneFolder>())
                ?? FindInTree(OffScreenScenePosition, f => f.Id == folderId, f => f.Items.Items.OfType<SceneFolder>())
                ?? FindInTree(PotentialScenePosition, f => f.Id == folderId, f => f.Items.Items.OfType<SceneFolder>());
        }

        /// <summary>
        /// Finds the folder that directly holds the id, then picks the SceneData with that id from
        /// it. The result is null if no folder holds the id or the matching item is not a
        /// SceneData.
        /// </summary>
        public SceneData? FindSceneData(SceneId sceneId)
        {
            SceneFolder? folder = FindContainingSceneFolder(sceneId.Value);
            if (folder is null)
            {
                return null;
            }

            return folder.Items.Items.OfType<SceneData>().FirstOrDefault(c => c.Id == sceneId);
        }

        public BackgroundNoteFolder? FindContainingBackgroundNoteFolder(Guid itemId)
        {
            return FindInTree(BackgroundNoteRoot, f => f.Items.Contains(itemId), f => f.Items.Items.OfType<BackgroundNoteFolder>());
        }

        public BackgroundNoteFolder? FindBackgroundNoteFolder(BackgroundNoteFolderId folderId)
        {
            return FindInTree(BackgroundNoteRoot, f => f.Id == folderId, f => f.Items.Items.OfType<BackgroundNoteFolder>());
        }

        /// <summary>
        /// Same two-step lookup as for scenes, over the single background-note tree.
        /// </summary>
        public BackgroundNote? FindBackgroundNote(BackgroundNoteId noteId)
        {
            BackgroundNoteFolder? folder = FindContainingBackgroundNoteFolder(noteId.Value);
            return folder is null
                ? null
                : folder.Items.Items.OfType<BackgroundNote>().FirstOrDefault(note => note.Id == noteId);
        }

        public IEnumerable<BackgroundNote> AllBackgroundNotes()
        {
            return AllBackgroundNotes(BackgroundNoteRoot);
        }

        /// <summary>
        /// Lazily yields a folder's own notes before descending into each subfolder in order, so
        /// notes at a shallower level in one folder come before those of its subfolders.
        /// </summary>
        private static IEnumerable<BackgroundNote> AllBackgroundNotes(BackgroundNoteFolder folder)
        {
            foreach (BackgroundNote note in folder.Items.Items.OfType<BackgroundNote>())
            {
                yield return note;
            }

            foreach (BackgroundNoteFolder childFolder in folder.Items.Items.OfType<BackgroundNoteFolder>())
            {
                foreach (BackgroundNote note in AllBackgroundNotes(childFolder))
                {
                    yield return note;
                }
            }
        }
    }
}
