/*
 * Live tree node for a tag type. Its children are the items of the type's root folder, filled by
 * TagFolderNodeViewModel.PopulateChildren, and it draws a colored icon instead of a swatch.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AvaloniaUI.Library.ViewModels.Tree;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;

public sealed class TagTypeNodeViewModel : LibraryNodeViewModel
{
    public TagTypeNodeViewModel(TagType type, TagFolder rootFolder)
        : base(rootFolder.Id.Value, type.Name, type.Color.BodyColor)
    {
        TagType = type;
        RootFolder = rootFolder;
        TagFolderNodeViewModel.PopulateChildren(Children, rootFolder);
    }
    public TagType TagType { get; }
    public TagFolder RootFolder { get; }
    public override bool IsDragSource => true;
    public override bool IsDropFolder => true;
    public override bool HasColorSwatch => false;
    public override bool UseColorIcon => true;
    public override bool HasAuthoredIcon => TagIconLadder.HasAuthoredGlyph(TagType);
    public override string? Icon => TagIconLadder.Glyph(TagType);
    public override Rendering.Media.Phosphor.PhosphorWeight IconWeight => TagIconLadder.Weight(TagType);
    /// <summary>
    /// Only the type's IconAsset is consulted here, and a null asset yields a null id.
    /// </summary>
    internal override Guid? AuthoredIconAssetId => TagType.IconAsset?.Id.Value;
}
