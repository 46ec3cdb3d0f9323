using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

/// <summary>A picker row for a trait key: its name, the type (“Traits”), and the folder path the key sits under,
/// which groups the row in the picker.</summary>
public sealed record TraitPickerEntry(TraitKey Key, IReadOnlyList<string> FolderPath) : IPickerEntity
{
    /// <summary>
    /// Name and Display both come straight from the key, so a rename appears here with no separate
    /// copy to update.
    /// </summary>
    public string Name => Key.Name;

    public string TypeName => "Traits";

    public string Display => Name;

    /// <summary>
    /// The type name comes first, so every trait row groups under "Traits" and then under its
    /// folders, outermost first.
    /// </summary>
    public IReadOnlyList<string> GroupPath => [TypeName, .. FolderPath];
}

/// <summary>Turns the available trait keys into picker rows, each labeled with the folder path it sits under,
/// in folder-tree order.</summary>
internal static class TraitPickerEntries
{
    internal static IReadOnlyList<TraitPickerEntry> Build(TraitKeyFolder root, IReadOnlyCollection<TraitKey> availableKeys)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(availableKeys);
        // A set, so the per-key membership test during the tree walk is a hash lookup.
        var availableIds = availableKeys.Select(key => key.Id).ToHashSet();
        List<TraitPickerEntry> entries = [];
        Append(root, [], availableIds, entries);
        return entries;
    }

    private static void Append(TraitKeyFolder folder, IReadOnlyList<string> path, IReadOnlySet<TraitKeyId> availableIds, ICollection<TraitPickerEntry> entries)
    {
        // Depth-first in folder item order: a folder's keys and subfolders come out in the order
        // they are listed, and each subfolder's entries come before the items after it.
        foreach (ITraitKeyItem item in folder.Items.Items)
        {
            if (item is TraitKey key)
            {
                // Keys not in availableKeys are skipped, but their folders are still walked; a
                // folder with no available key yields no rows.
                if (availableIds.Contains(key.Id))
                {
                    entries.Add(new TraitPickerEntry(key, path));
                }
            }
            else if (item is TraitKeyFolder subFolder)
            {
                // Each level gets a new path list, so sibling folders never share or extend one
                // another's path.
                Append(subFolder, [.. path, subFolder.Name], availableIds, entries);
            }
        }
    }
}
