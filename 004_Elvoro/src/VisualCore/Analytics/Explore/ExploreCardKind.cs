/*
 * Lists the kinds of card an Explore view can show, covering tags, traits, cast, endings, draft
 * shape and turns.
 */
namespace Elvoro.VisualCore.Analytics.Explore;

public enum ExploreCardKind
{
    RelationshipTags,
    TagPresence,
    TraitLinks,
    CharactersLocationsBySection,
    ThreadAcrossTwoEndings,
    MainCastByScene,
    CompareMostDifferentEndings,
    DraftShapeByChapter,
    StrongestMetricTurn,
    StrongestCharacterTurn,
    RelationshipReversal,
}
