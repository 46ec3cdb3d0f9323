using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows
{
    /// <summary>
    /// A pickable SCOPE: a library folder or a matrix-enabled TagType, always
    /// id-only and fully qualified at selection time. Flat rows grouped by type,
    /// then by the library's ancestor folder names.
    /// </summary>
    public sealed record TraitFilterScopeChoice(
        Guid ScopeId,
        bool IsFolder,
        string Name,
        IReadOnlyList<string> AncestorFolderNames) : IPickerEntity
    {
        public string TypeName => "Trait Keys";

        /// <summary>
        /// Ancestry-path group headers: type at the root (depth 0),
        /// ancestors below; folder rows add their own name at the END of
        /// the path so At This Level shows a folder's children as leaves.
        /// </summary>
        public IReadOnlyList<string> GroupPath => IsFolder
            ? new[] { TypeName }.Concat(AncestorFolderNames).Append(Name).ToArray()
            : new[] { TypeName }.Concat(AncestorFolderNames).ToArray();

        /// <summary>Group headers show the standard folder mark.</summary>
        public string? GroupIcon => "folder";

        /// <summary>A selectable folder row (any depth) is a header.</summary>
        public bool IsGroupHeader => IsFolder;

        /// <summary>Folder rows carry the type hint the nested-tag hit list must show.</summary>
        public string Display => IsFolder ? $"{Name} (folder)" : Name;
    }
}
