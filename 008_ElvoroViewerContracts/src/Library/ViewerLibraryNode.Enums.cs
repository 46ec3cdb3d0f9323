/*
 * Declares the fixed value sets used to classify library nodes, scene status, thread roles, tag
 * article blocks, tag references, document kinds and text formats.
 */
namespace Elvoro.Viewer.Contracts.Library;

/// <summary>
/// Values run from zero in declaration order, so TagType is 0 and MarkerFolder is 12; inserting or
/// reordering members shifts any stored number.
/// </summary>
public enum ViewerLibraryNodeKind
{
	TagType,
	TagFolder,
	Tag,
	SceneFolder,
	Scene,
	Metric,
	Outcome,
	Marker,
	BackgroundNoteFolder,
	BackgroundNote,
	MetricFolder,
	OutcomeFolder,
	MarkerFolder
}

public enum ViewerSceneStatus
{
	Outline,
	Draft,
	Revised,
	Done
}

public enum ViewerThreadRole
{
	Plant,
	Reveal,
	Misdirect,
	Payoff
}

public enum ViewerTagArticleBlockKind
{
	SectionHeading,
	FieldHeading,
	Body,
	Divider,
	Placeholder
}

public enum ViewerTagReferenceKind
{
	Backlink,
	ReverseRelationship
}

public enum ViewerTagSceneEntryKind
{
	Appearance,
	Progression
}

public enum ViewerDocumentKind
{
	Manuscript,
	PlanBeat
}

public enum ViewerFormatKind
{
	Bold,
	Italic,
	Strikethrough,
	Underline,
	TextColor,
	Highlight,
	Heading1,
	Heading2,
	Heading3,
	Bullet,
	Numbered,
	SceneBreak,
	SceneHeading,
	ScreenAction,
	Character,
	Dialogue,
	Parenthetical,
	Transition,
	AlignCenter,
	AlignRight,
	AlignJustify,
	Title
}
