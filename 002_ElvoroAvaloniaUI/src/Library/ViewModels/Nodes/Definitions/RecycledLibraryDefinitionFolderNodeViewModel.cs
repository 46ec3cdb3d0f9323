/*
 * Recycle-view node for a definition folder. It carries the folder's placement receipt, reuses the
 * live folder's child mapping and supplies a one-line summary.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;

public sealed class RecycledLibraryDefinitionFolderNodeViewModel : RecycledFolderNodeViewModel
{
    /// <summary>
    /// SummaryFor runs inside the base constructor arguments, before Folder is assigned. So a
    /// folder whose Kind is not Metric, Marker or Outcome makes this constructor throw.
    /// </summary>
    public RecycledLibraryDefinitionFolderNodeViewModel(LibraryDefinitionFolder folder, RecycledPlacementReceipt receipt)
        : base(folder.Id.Value, folder.Name, SummaryFor(folder), "#9a8a70")
    {
        Folder = folder;
        Receipt = receipt;
        LibraryDefinitionFolderNodeViewModel.PopulateChildren(Children, folder);
    }

    public LibraryDefinitionFolder Folder { get; }
    public RecycledPlacementReceipt Receipt { get; }
    public override Elvoro.Core.Structures.Trees.IFolderIconSource? IconSource => Folder;

    public static string DisplayNameFor(LibraryDefinitionFolder folder) => folder.Name;

    public static string SummaryFor(LibraryDefinitionFolder folder)
    {
        // The total adds all three item types regardless of the folder's Kind; only the noun
        // depends on Kind. For example, a Marker folder holding 2 markers and 1 outcome reads "3
        // markers".
        var all = folder.GetAllOfType<MetricKey>().Count
            + folder.GetAllOfType<Marker>().Count
            + folder.GetAllOfType<Outcome>().Count;
        var word = folder.Kind switch
        {
            LibraryDefinitionKind.Metric => "metric",
            LibraryDefinitionKind.Marker => "marker",
            LibraryDefinitionKind.Outcome => "outcome",
            _ => throw new ArgumentOutOfRangeException(nameof(folder))
        };
        return WithNestedFolderCount(
            $"{all} {(all == 1 ? word : $"{word}s")}",
            folder.GetAllOfType<LibraryDefinitionFolder>().Count);
    }
}
