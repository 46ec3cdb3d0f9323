/*
 * Detaches one definition from a typed Library folder while leaving the definition itself
 * registered. It does so by giving the generic folder removal a resolver for the parent and the
 * single item id.
 */
using System;

using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Definitions;

/// <summary>Atomic verb: remove one definition placement from a typed Library folder without deleting its definition.</summary>
public sealed class RemoveLibraryDefinitionPlacementCommand : RemoveFolderCommand<ILibraryDefinitionExplore>
{
	private readonly LibraryDefinitionFolderId _parentFolderId;

	public RemoveLibraryDefinitionPlacementCommand(Func<LibraryManager> resolveManager, LibraryDefinitionFolderId parentFolderId, Guid itemId)
		: base(() => ResolveParent(resolveManager, parentFolderId), [itemId])
	{
		_parentFolderId = parentFolderId;
	}

	public RemoveLibraryDefinitionPlacementCommand(LibraryManager manager, LibraryDefinitionFolderId parentFolderId, Guid itemId)
		: this(() => manager, parentFolderId, itemId) { }

	private static LibraryDefinitionFolder ResolveParent(Func<LibraryManager> resolveManager, LibraryDefinitionFolderId folderId)
		=> resolveManager().FindDefinitionFolder(folderId)
			?? throw new HighLevelValidateException("The definition folder no longer exists.");
}
