using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Shared.Consequences;

/// <summary>
/// One row the Scene reading list draws for an outcome — the kind-tinted strip, the pinned
/// subject chips, the pairing connector between two of them, the scale, and the localised line. A
/// world-only event has no subjects; an unscaled outcome has no scale number.
/// </summary>
public sealed partial class ConsequenceRowVm : ObservableObject, SceneReading.ISceneConsequenceReadPresentation, Shared.Reordering.IReorderNode
{
  public ConsequenceRowVm
  (
    ConsequenceId id,
    Outcome? outcome,
    IReadOnlyList<BaseTag> subjects,
    double? scale,
    string? text,
    Action<ConsequenceId> edit,
    Action<ConsequenceId> remove,
    bool isDragSource
  )
  {
    _edit = edit;
    _remove = remove;
    _isDragSource = isDragSource;
    // Without an outcome the row falls back to a neutral colour, a generic name and the default
    // connector glyph.
    KindColorHex = outcome?.ColorHex ?? "#7A6F63";
    Id = id;
    KindName = outcome?.Name ?? "Consequence";
    // Subject chips are copied once at construction, so later changes to the tags or the list are
    // not reflected in this row.
    Subjects = [.. subjects.Select<BaseTag, SceneReading.ISceneTagReadPresentation>(SubjectChip)];
    HasSubjects = subjects.Count > 0;
    // Exactly two subjects draw the connector between them. Zero, one or three or more subjects
    // count as unpaired, so these two flags are always opposite.
    HasPairedSubjects = subjects.Count == 2;
    HasUnpairedSubjects = subjects.Count != 2;
    SubjectConnector = outcome?.ConnectorGlyph ?? "⟷";
    // A null scale yields empty text and HasScale false, so an unscaled outcome shows no number.
    ScaleText = scale?.ToString() ?? string.Empty;
    HasScale = scale is not null;
    Text = text ?? string.Empty;
    // HasText is false for both null and empty text.
    HasText = !string.IsNullOrEmpty(text);
  }

  private readonly Action<ConsequenceId> _edit;
  private readonly Action<ConsequenceId> _remove;
  private readonly bool _isDragSource;

  public string KindColorHex { get; }
  public ConsequenceId Id { get; }
  Guid Shared.Reordering.IReorderNode.Id => Id.Value;
  bool Shared.Reordering.IReorderNode.IsContainer => false;
  public bool IsDragSource => _isDragSource;
  /// <summary>
  /// Rows are never containers, so a drop into one is reported as false and any set is ignored.
  /// </summary>
  bool Shared.Reordering.IReorderNode.IsDropInto { get => false; set { } }
  public string KindName { get; }
  public string IconGlyph => "check-circle";
  public IReadOnlyList<SceneReading.ISceneTagReadPresentation> Subjects { get; }
  public bool HasSubjects { get; }
  public bool HasPairedSubjects { get; }
  public bool HasUnpairedSubjects { get; }
  public SceneReading.ISceneTagReadPresentation? FirstSubject => Subjects.Count > 0 ? Subjects[0] : null;
  public SceneReading.ISceneTagReadPresentation? SecondSubject => Subjects.Count > 1 ? Subjects[1] : null;
  public string SubjectConnector { get; }
  public string ScaleText { get; }
  public bool HasScale { get; }
  public string Text { get; }
  public bool HasText { get; }

  private static SceneReading.ISceneTagReadPresentation SubjectChip(BaseTag tag) =>
    new SceneReading.SceneTagReadPresentation
    (
      tag.Id.Value, tag.Type.Name, tag.Name, tag.Color.BodyColor,
      tag.Icon ?? tag.Type.IconAsset, TagIconLadder.AuthoredGlyph(tag), TagIconLadder.Weight(tag)
    );

  [CommunityToolkit.Mvvm.Input.RelayCommand]
  private void Edit() => _edit(Id);

  [CommunityToolkit.Mvvm.Input.RelayCommand]
  private void Remove() => _remove(Id);
}

/// <summary>
/// An outcome definition (kind) as a single-select picker entity for the consequence author screen.
/// Strip-only row (no swatch); coloured icon chip.
/// </summary>
public sealed record ConsequenceKindChoice(OutcomeId Id, string Name, Outcome Outcome) : IPickerEntity
{
  public string Display => Name;
  string IPickerEntity.TypeName => "Outcome";
  string IPickerEntity.IconGlyph => "check-circle";
  PhosphorWeight IPickerEntity.IconWeight => PhosphorWeight.Regular;
  string IPickerEntity.IconColorHex => Outcome.ColorHex;
}

/// <summary>
/// A character tag as a checkable, searchable picker entity for the consequence author screen's
/// subject selection.
/// <para>
/// Exposes the tag's name and its type's name to the picker, and resolves the phosphor chip
/// through the tag icon ladder — a tag with no authored glyph yields no icon colour.
/// </para>
/// </summary>
public sealed partial class ConsequenceSubjectChoice : ObservableObject, ICheckablePickerEntity
{
  private readonly Action<TagId> _onAdd;
  private readonly Action<TagId> _onRemove;
  private readonly Func<bool> _isEnabled;

  public ConsequenceSubjectChoice(BaseTag tag, bool isChecked, Action<TagId> onAdd, Action<TagId> onRemove, Func<bool> isEnabled)
  {
    Tag = tag;
    _onAdd = onAdd;
    _onRemove = onRemove;
    _isEnabled = isEnabled;
    _isChecked = isChecked;
  }

  public BaseTag Tag { get; }
  string IPickerEntity.Name => Tag.Name;
  string IPickerEntity.TypeName => Tag.Type.Name;
  string IPickerEntity.Display => Tag.Name;
  ImageAsset? IPickerEntity.IconAsset => Tag.Icon ?? Tag.Type.IconAsset;
  string IPickerEntity.IconGlyph => TagIconLadder.Glyph(Tag);
  PhosphorWeight IPickerEntity.IconWeight => TagIconLadder.Weight(Tag);
  /// <summary>
  /// A tag with no authored glyph gets no icon colour, so the picker leaves the chip uncoloured.
  /// </summary>
  string? IPickerEntity.IconColorHex => TagIconLadder.HasAuthoredGlyph(Tag) ? TagIconLadder.ColorHex(Tag) : null;

  public bool IsEnabled => _isEnabled();
  /// <summary>
  /// IsEnabled is re-read from the delegate on every get, so the view sees a new result only after
  /// this change notice is raised.
  /// </summary>
  public void NotifySelectableChanged() => OnPropertyChanged(nameof(IsEnabled));

  /// <summary>
  /// Quiet sync: lands an externally chosen state on the entity without echo to
  /// <c>_onAdd</c>/<c>_onRemove</c>.
  /// </summary>
  public void SyncChecked(bool value)
  {
    // If the state already matches, nothing is raised, so repeated syncs of the same value cause
    // no redundant view updates.
    if (IsChecked == value) { return; }
    // Writing the backing field skips the generated setter, so OnIsCheckedChanged does not run and
    // neither callback fires. Only IsChecked is raised here, by hand.
    _isChecked = value; // backing field — no echo
    OnPropertyChanged(nameof(IsChecked));
  }

  [ObservableProperty]
  private bool _isChecked;

  /// <summary>
  /// Runs only when the generated IsChecked setter changes the value. A checked state adds the tag
  /// through _onAdd and an unchecked one removes it through _onRemove.
  /// </summary>
  partial void OnIsCheckedChanged(bool value)
  {
    if (value) { _onAdd(Tag.Id); } else { _onRemove(Tag.Id); }
  }
}
