/*
 * Both records find a beat by document id plus order; a relation also links two tags.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerBeatTag(string DocumentId, int Order, Guid TagId);

public sealed record ViewerBeatRelation(
	string DocumentId,
	int Order,
	Guid ShiftId,
	Guid FromTagId,
	Guid ToTagId,
	int Valence,
	int Magnitude);
