/*
 * Models invalidation as flag clauses and wraps the span and identity track commands around shared
 * base commands. A MutationClause pairs EntityKinds with ChangeAspects. A ChangeSet collects
 * validated, de-duplicated clauses describing a change. A MutationInterest holds the clauses a
 * consumer cares about, and its Matches tests whether any interest clause overlaps any change
 * clause. The command classes only adapt constructors: direct-reference overloads read item Ids
 * immediately and wrap tracks in lambdas. Same-track overloads pass one resolver as both source
 * and destination. Move, shift and swap also hand their base a rules-adaptor singleton.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Elvoro.Core.DomainLogic.Validation.Orchestrators.ContiguousOrchestrators.Adaptors;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Core.CommandCore.Invalidation
{
	/// <summary>
	/// Record struct, so equality compares both flag fields; ChangeSet relies on that when it
	/// removes duplicates with Distinct. A default(MutationClause) never runs this constructor and
	/// holds the enums' zero values, which is why the static Validate re-checks clauses that arrive
	/// in collections.
	/// </summary>
	public readonly record struct MutationClause
	{
		/// <summary>
		/// Always non-empty and inside EntityKinds.Everything when built through the constructor.
		/// </summary>
		public EntityKinds Entities { get; }
		public ChangeAspects Aspects { get; }

		public MutationClause(EntityKinds entities, ChangeAspects aspects)
		{
			// Checks the arguments before any field is assigned, so an invalid pair throws instead
			// of producing a half-valid clause.
			ValidateFlags(entities, aspects);
			Entities = entities;
			Aspects = aspects;
		}

		/// <summary>
		/// Lets ChangeSet and MutationInterest re-check clauses they receive, including default
		/// struct values that bypassed the constructor.
		/// </summary>
		internal static void Validate(MutationClause clause) =>
			ValidateFlags(clause.Entities, clause.Aspects);

		/// <summary>
		/// Both flag sets must overlap within the same pair, and the test is symmetric. For
		/// example, (X|Y, P) and (Y, P|Q) match through Y and P. Changing the second clause to (Y,
		/// Q) breaks the match, because the entities overlap but the aspects do not.
		/// </summary>
		internal bool Matches(MutationClause other) =>
			(Entities & other.Entities) != EntityKinds.None &&
			(Aspects & other.Aspects) != ChangeAspects.None;

		/// <summary>
		/// Enforces three rules: neither flag set is empty, and neither holds a bit outside its
		/// enum's Everything value.
		/// </summary>
		private static void ValidateFlags(EntityKinds entities, ChangeAspects aspects)
		{
			// An empty side could never satisfy Matches, so such a clause would be dead weight and
			// is rejected.
			if (entities == EntityKinds.None || aspects == ChangeAspects.None)
			{
				throw new ArgumentException("Mutation clauses cannot be empty.");
			}

			// Masking with the complement of Everything leaves only bits no named value defines,
			// such as those from a raw integer cast. Any such leftover bit throws.
			if ((entities & ~EntityKinds.Everything) != EntityKinds.None)
			{
				throw new ArgumentOutOfRangeException(nameof(entities), entities, "Mutation clauses cannot contain undefined entity-kind bits.");
			}

			if ((aspects & ~ChangeAspects.Everything) != ChangeAspects.None)
			{
				throw new ArgumentOutOfRangeException(nameof(aspects), aspects, "Mutation clauses cannot contain undefined change-aspect bits.");
			}
		}
	}

	/// <summary>
	/// Immutable set of clauses describing what a mutation changed. Unlike MutationInterest, it may
	/// be empty, which is how None means nothing changed.
	/// </summary>
	public sealed class ChangeSet
	{
		/// <summary>
		/// Private, so instances come only from None, Everything, Create or Union, and every path
		/// validates and de-duplicates.
		/// </summary>
		private ChangeSet(IEnumerable<MutationClause> clauses)
		{
			ArgumentNullException.ThrowIfNull(clauses);

			// Copies the input once, so a lazy or single-use sequence is enumerated only once and
			// validation sees exactly the stored items.
			Clauses = [..clauses];
			foreach (MutationClause clause in Clauses)
			{
				// Throws on the first invalid clause; no ChangeSet is created in that case.
				MutationClause.Validate(clause);
			}

			// Removes only exact duplicates, keeping first-occurrence order. Overlapping clauses
			// such as (X, P) and (X|Y, P) both stay, because nothing merges them.
			Clauses = [..Clauses.Distinct()];
		}

		/// <summary>
		/// Shared instance with zero clauses; Any over it is false, so it matches no interest.
		/// </summary>
		public static ChangeSet None { get; } = new([]);

		/// <summary>
		/// Shared instance whose single clause covers every entity kind and every aspect.
		/// </summary>
		public static ChangeSet Everything { get; } = new([new MutationClause(EntityKinds.Everything, ChangeAspects.Everything)]);

		public ImmutableArray<MutationClause> Clauses { get; }

		/// <summary>
		/// True only for an empty clause list; Create never yields this, because every clause it
		/// builds must be non-empty.
		/// </summary>
		public bool IsNone => Clauses.IsEmpty;

		/// <summary>
		/// Needs one clause that covers everything by itself. (Everything, P) together with
		/// (Everything, Q) stays false even if P|Q equals ChangeAspects.Everything.
		/// </summary>
		public bool IsEverything =>
			Clauses.Any(static clause => clause.Entities == EntityKinds.Everything && clause.Aspects == ChangeAspects.Everything);

		public static ChangeSet Create(EntityKinds entities, ChangeAspects aspects) =>
			new([new MutationClause(entities, aspects)]);

		public static ChangeSet Create(IEnumerable<MutationClause> clauses) =>
			new(clauses);

		/// <summary>
		/// When one side is empty, returns the other instance itself with no copy, so the result
		/// may be reference-equal to an input. Otherwise it concatenates both clause lists, and the
		/// private constructor re-validates them and drops exact duplicates.
		/// </summary>
		public ChangeSet Union(ChangeSet other)
		{
			ArgumentNullException.ThrowIfNull(other);

			if (IsNone)
			{
				return other;
			}

			if (other.IsNone)
			{
				return this;
			}

			// Clauses are appended, not combined, so a union can hold several clauses that
			// overlap.
			return new ChangeSet([..Clauses, ..other.Clauses]);
		}
	}

	/// <summary>
	/// Declares which changes a consumer cares about. It always holds at least one valid clause, so
	/// unlike ChangeSet it has no empty state.
	/// </summary>
	public sealed class MutationInterest
	{
		/// <summary>
		/// Not de-duplicated; repeated clauses only add redundant comparisons in Matches.
		/// </summary>
		public ImmutableArray<MutationClause> Clauses { get; }

		/// <summary>
		/// Matches every non-empty ChangeSet, since its single clause overlaps any valid clause.
		/// </summary>
		public static MutationInterest Everything { get; } = new(EntityKinds.Everything, ChangeAspects.Everything);

		public MutationInterest(EntityKinds entities, ChangeAspects aspects)
			: this([new MutationClause(entities, aspects)])
		{
		}

		public MutationInterest(IEnumerable<MutationClause> clauses)
		{
			ArgumentNullException.ThrowIfNull(clauses);

			// Copied before the empty check, so the check and validation run on the stored array
			// rather than re-enumerating the input.
			Clauses = [..clauses];
			if (Clauses.IsEmpty)
			{
				// An empty interest would never match anything, so it is rejected at construction.
				throw new ArgumentException("Mutation interests must contain at least one clause.", nameof(clauses));
			}

			foreach (MutationClause clause in Clauses)
			{
				MutationClause.Validate(clause);
			}
		}

		/// <summary>
		/// True when some interest clause and some change clause share both an entity bit and an
		/// aspect bit. Returns false for ChangeSet.None, and the work grows with the product of the
		/// two clause counts.
		/// </summary>
		public bool Matches(ChangeSet changeSet)
		{
			ArgumentNullException.ThrowIfNull(changeSet);

			// Both Any calls stop at the first hit, so the order of clauses only affects speed,
			// never the result.
			return Clauses.Any(interest =>
				changeSet.Clauses.Any(change => interest.Matches(change)));
		}
	}
}

namespace Elvoro.Core.CommandCore.Contiguous.Span
{
	/// <summary>Insert spans at a given index.</summary>
	public class SpanAddCommand<TSpan> : Core.CommandCore.Contiguous.BaseContiguous.BaseAddCommand<SpanTrack<TSpan>, TSpan>
		where TSpan : class, ISpan
	{
		// Resolver-based convenience
		public SpanAddCommand(Func<SpanTrack<TSpan>> resolveTrack, IReadOnlyList<TSpan> addSpans, int? addIndex = null)
			: base(resolveTrack, addSpans, addIndex)
		{
		}

		// Direct references (capture-by-value)
		public SpanAddCommand(SpanTrack<TSpan> track, IReadOnlyList<TSpan> addSpans, int? addIndex = null)
			: this(() => track, addSpans, addIndex)
		{
		}
	}

	/// <summary>Move a span within a track or between two tracks.</summary>
	public class SpanMoveCommand<TSpan> : Core.CommandCore.Contiguous.BaseContiguous.BaseMoveCommand<SpanTrack<TSpan>, TSpan>
		where TSpan : class, ISpan
	{
		// Implementation constructor: source and destination can differ.
		public SpanMoveCommand(Func<SpanTrack<TSpan>> resolveSource, Func<SpanTrack<TSpan>> resolveDestination, Guid fromSpanId, Guid toSpanId, int dropIndex)
			: base(resolveSource, resolveDestination, fromSpanId, toSpanId, dropIndex, SpanRulesAdaptor<TSpan>.Instance)
		{
		}

		// Direct references (capture-by-value)
		public SpanMoveCommand(SpanTrack<TSpan> track, TSpan span, int dropIndex)
			: this(() => track, () => track, span.Id, span.Id, dropIndex)
		{
		}

		/// <summary>
		/// Both spans lie on one track. Their Ids are read when the command is built, so a later
		/// change to either span's Id does not reach the command.
		/// </summary>
		public SpanMoveCommand(SpanTrack<TSpan> track, TSpan fromSpan, TSpan toSpan, int dropIndex)
			: this(() => track, () => track, fromSpan.Id, toSpan.Id, dropIndex)
		{
		}

		/// <summary>
		/// Source and destination are captured separately; passing the same track twice behaves
		/// like the same-track overload above.
		/// </summary>
		public SpanMoveCommand(SpanTrack<TSpan> source, SpanTrack<TSpan> destination, TSpan fromSpan, TSpan toSpan, int dropIndex)
			: this(() => source, () => destination, fromSpan.Id, toSpan.Id, dropIndex)
		{
		}

		/// <summary>
		/// A single span is moved across tracks; its Id is passed as both the from and to id.
		/// </summary>
		public SpanMoveCommand(SpanTrack<TSpan> source, SpanTrack<TSpan> destination, TSpan span, int dropIndex)
			: this(() => source, () => destination, span.Id, span.Id, dropIndex)
		{
		}

		// Resolver-only (single ID)
		public SpanMoveCommand(Func<SpanTrack<TSpan>> resolveTrack, Guid spanId, int dropIndex)
			: this(resolveTrack, resolveTrack, spanId, spanId, dropIndex)
		{
		}

		// Resolver-only (two IDs: same-track move)
		public SpanMoveCommand(Func<SpanTrack<TSpan>> resolveTrack, Guid fromSpanId, Guid toSpanId, int dropIndex)
			: this(resolveTrack, resolveTrack, fromSpanId, toSpanId, dropIndex)
		{
		}

		// Resolver-only (single ID, separate tracks)
		public SpanMoveCommand(Func<SpanTrack<TSpan>> resolveSource, Func<SpanTrack<TSpan>> resolveDestination, Guid spanId, int dropIndex)
			: this(resolveSource, resolveDestination, spanId, spanId, dropIndex)
		{
		}
	}

	/// <summary>Remove a span at a given index.</summary>
	public class SpanRemoveAtCommand<TSpan> : Core.CommandCore.Contiguous.BaseContiguous.BaseRemoveAtCommand<SpanTrack<TSpan>, TSpan>
		where TSpan : class, ISpan
	{
		// Resolver-based convenience
		public SpanRemoveAtCommand(Func<SpanTrack<TSpan>> resolveTrack, int removeIndex)
			: base(resolveTrack, removeIndex)
		{
		}

		// Direct references (capture-by-value)
		public SpanRemoveAtCommand(SpanTrack<TSpan> track, int removeIndex)
			: this(() => track, removeIndex)
		{
		}
	}

	/// <summary>Remove spans from a track by Id.</summary>
	public class SpanRemoveCommand<TSpan> : Core.CommandCore.Contiguous.BaseContiguous.BaseRemoveCommand<SpanTrack<TSpan>, TSpan>
		where TSpan : class, ISpan
	{
		// Resolver-based convenience (multi-id)
		public SpanRemoveCommand(Func<SpanTrack<TSpan>> resolveTrack, IEnumerable<Guid> spanIds)
			: base(resolveTrack, spanIds)
		{
		}

		// Direct references (collection, capture-by-value)
		public SpanRemoveCommand(SpanTrack<TSpan> track, IEnumerable<TSpan> spans)
			: this(() => track, spans.Select(s => s.Id))
		{
		}
	}

	/// <summary>Replace a span with another span.</summary>
	public class SpanReplaceCommand<TSpan> : Core.CommandCore.Contiguous.BaseContiguous.BaseReplaceItemCommand<SpanTrack<TSpan>, TSpan>
		where TSpan : class, ISpan
	{
		// Resolver-based convenience
		public SpanReplaceCommand(Func<SpanTrack<TSpan>> resolveTrack, Guid replaceSpanId, TSpan newSpan)
			: base(resolveTrack, replaceSpanId, newSpan)
		{
		}

		// Direct references (capture-by-value)
		public SpanReplaceCommand(SpanTrack<TSpan> track, TSpan replaceSpan, TSpan newSpan)
			: this(() => track, replaceSpan.Id, newSpan)
		{
		}
	}

	/// <summary>Resize a span using the shared resize pipeline.</summary>
	public class SpanResizeCommand<TSpan> : Core.CommandCore.Shared.BaseResizeCommand<SpanTrack<TSpan>, TSpan>
		where TSpan : class, ISpan, IResizable<TSpan>
	{
		// Resolver-only
		public SpanResizeCommand(Func<SpanTrack<TSpan>> resolveTrack, Guid spanId, int newLength)
			: base(resolveTrack, spanId, newLength, higherSpaces: null)
		{
		}

		// Direct reference overload (capture-by-value)
		public SpanResizeCommand(SpanTrack<TSpan> track, TSpan item, int newLength)
			: this(() => track, item.Id, newLength)
		{
		}
	}

	/// <summary>Shift a span within a track.</summary>
	public class SpanShiftCommand<TSpan> : Core.CommandCore.Contiguous.BaseContiguous.BaseShiftCommand<SpanTrack<TSpan>, TSpan>
		where TSpan : class, ISpan
	{
		// Implementation constructor: explicit shift range.
		public SpanShiftCommand(Func<SpanTrack<TSpan>> resolveTrack, Guid fromSpanId, Guid toSpanId, int dropIndex)
			: base(resolveTrack, fromSpanId, toSpanId, dropIndex, SpanRulesAdaptor<TSpan>.Instance)
		{
		}

		// Direct references (capture-by-value)
		public SpanShiftCommand(SpanTrack<TSpan> track, TSpan span, int dropIndex)
			: this(() => track, span.Id, span.Id, dropIndex)
		{
		}

		/// <summary>
		/// Both spans belong to the same track, and their Ids are read at construction and passed
		/// in from/to order.
		/// </summary>
		public SpanShiftCommand(SpanTrack<TSpan> track, TSpan fromSpan, TSpan toSpan, int dropIndex)
			: this(() => track, fromSpan.Id, toSpan.Id, dropIndex)
		{
		}

		// Resolver-only
		public SpanShiftCommand(Func<SpanTrack<TSpan>> resolveTrack, Guid spanId, int dropIndex)
			: this(resolveTrack, spanId, spanId, dropIndex)
		{
		}
	}

	/// <summary>Swap two spans in a track or between two tracks.</summary>
	public class SpanSwapCommand<TSpan> : Core.CommandCore.Contiguous.BaseContiguous.BaseSwapCommand<SpanTrack<TSpan>, TSpan>
		where TSpan : class, ISpan
	{
		// Implementation constructor: source and destination can differ.
		public SpanSwapCommand(Func<SpanTrack<TSpan>> resolveSourceTrack, Func<SpanTrack<TSpan>> resolveDestinationTrack, Guid fromSourceSpanId, Guid toSourceSpanId, Guid fromDestinationSpanId, Guid toDestinationSpanId)
			: base(resolveSourceTrack, resolveDestinationTrack, fromSourceSpanId, toSourceSpanId, fromDestinationSpanId, toDestinationSpanId, SpanRulesAdaptor<TSpan>.Instance)
		{
		}

		// Direct references (capture-by-value)
		public SpanSwapCommand(SpanTrack<TSpan> sourceTrack, SpanTrack<TSpan> destinationTrack, TSpan fromSourceItem, TSpan toSourceItem, TSpan fromDestinationItem, TSpan toDestinationItem)
			: this(() => sourceTrack, () => destinationTrack, fromSourceItem.Id, toSourceItem.Id, fromDestinationItem.Id, toDestinationItem.Id)
		{
		}

		/// <summary>
		/// Within one track, spanA.Id fills both source ids and spanB.Id both destination ids, so
		/// each side of the swap is a single span.
		/// </summary>
		public SpanSwapCommand(SpanTrack<TSpan> track, TSpan spanA, TSpan spanB)
			: this(() => track, () => track, spanA.Id, spanA.Id, spanB.Id, spanB.Id)
		{
		}

		/// <summary>
		/// Same single-span pairing as above, but the two sides resolve to separately captured
		/// tracks.
		/// </summary>
		public SpanSwapCommand(SpanTrack<TSpan> fromTrack, SpanTrack<TSpan> toTrack, TSpan spanA, TSpan spanB)
			: this(() => fromTrack, () => toTrack, spanA.Id, spanA.Id, spanB.Id, spanB.Id)
		{
		}

		/// <summary>
		/// Explicit from/to pairs on one track, so each side may name two different spans; all four
		/// Ids are read at construction.
		/// </summary>
		public SpanSwapCommand(SpanTrack<TSpan> track, TSpan fromSpanA, TSpan toSpanA, TSpan fromSpanB, TSpan toSpanB)
			: this(() => track, () => track, fromSpanA.Id, toSpanA.Id, fromSpanB.Id, toSpanB.Id)
		{
		}

		// Resolver-only
		public SpanSwapCommand(Func<SpanTrack<TSpan>> resolveTrack, Guid spanAId, Guid spanBId)
			: this(resolveTrack, resolveTrack, spanAId, spanAId, spanBId, spanBId)
		{
		}

		// Resolver-only with single ids across tracks
		public SpanSwapCommand(Func<SpanTrack<TSpan>> resolveSourceTrack, Func<SpanTrack<TSpan>> resolveDestinationTrack, Guid spanAId, Guid spanBId)
			: this(resolveSourceTrack, resolveDestinationTrack, spanAId, spanAId, spanBId, spanBId)
		{
		}

		// Resolver-only with explicit id pairs
		public SpanSwapCommand(Func<SpanTrack<TSpan>> resolveTrack, Guid fromSourceSpanId, Guid toSourceSpanId, Guid fromDestinationSpanId, Guid toDestinationSpanId)
			: this(resolveTrack, resolveTrack, fromSourceSpanId, toSourceSpanId, fromDestinationSpanId, toDestinationSpanId)
		{
		}
	}
}

namespace Elvoro.Core.CommandCore.Contiguous.Identity
{
	/// <summary>Insert items at a given index.</summary>
	public class IdentityAddCommand<TItem> : Core.CommandCore.Contiguous.BaseContiguous.BaseAddCommand<IdentityTrack<TItem>, TItem>
		where TItem : class, IUnique
	{
		// Resolver-based convenience
		public IdentityAddCommand(Func<IdentityTrack<TItem>> resolveTrack, IReadOnlyList<TItem> addItems, int? addIndex = null)
			: base(resolveTrack, addItems, addIndex)
		{
		}

		// Direct references (capture-by-value)
		public IdentityAddCommand(IdentityTrack<TItem> track, IReadOnlyList<TItem> items, int? addIndex = null)
			: this(() => track, items, addIndex)
		{
		}
	}

	/// <summary>Move Identity within a track or between two tracks.</summary>
	public class IdentityMoveCommand<TItem> : Core.CommandCore.Contiguous.BaseContiguous.BaseMoveCommand<IdentityTrack<TItem>, TItem>
		where TItem : class, IUnique
	{
		// Implementation constructor: source and destination can differ.
		public IdentityMoveCommand(Func<IdentityTrack<TItem>> resolveSource, Func<IdentityTrack<TItem>> resolveDestination, Guid fromItemId, Guid toItemId, int dropIndex)
			: base(resolveSource, resolveDestination, fromItemId, toItemId, dropIndex, IdentityRulesAdaptor<TItem>.Instance)
		{
		}

		// Direct references (capture-by-value)
		public IdentityMoveCommand(IdentityTrack<TItem> track, TItem item, int dropIndex)
			: this(() => track, () => track, item.Id, item.Id, dropIndex)
		{
		}

		/// <summary>
		/// The same track fills both source and destination, and the two item Ids are read when the
		/// command is constructed.
		/// </summary>
		public IdentityMoveCommand(IdentityTrack<TItem> track, TItem fromItem, TItem toItem, int dropIndex)
			: this(() => track, () => track, fromItem.Id, toItem.Id, dropIndex)
		{
		}

		/// <summary>
		/// Cross-track identity move; the base receives IdentityRulesAdaptor rather than the span
		/// adaptor, so the two families differ only in their rules object and track type.
		/// </summary>
		public IdentityMoveCommand(IdentityTrack<TItem> source, IdentityTrack<TItem> destination, TItem fromItem, TItem toItem, int dropIndex)
			: this(() => source, () => destination, fromItem.Id, toItem.Id, dropIndex)
		{
		}

		// Resolver-only (single ID)
		public IdentityMoveCommand(Func<IdentityTrack<TItem>> resolveTrack, Guid itemId, int dropIndex)
			: this(resolveTrack, resolveTrack, itemId, itemId, dropIndex)
		{
		}

		// Resolver-only (two IDs: same-track move)
		public IdentityMoveCommand(Func<IdentityTrack<TItem>> resolveTrack, Guid fromItemId, Guid toItemId, int dropIndex)
			: this(resolveTrack, resolveTrack, fromItemId, toItemId, dropIndex)
		{
		}
	}

	/// <summary>Remove an item from a track at a given index.</summary>
	public class IdentityRemoveAtCommand<TItem> : Core.CommandCore.Contiguous.BaseContiguous.BaseRemoveAtCommand<IdentityTrack<TItem>, TItem>
		where TItem : class, IUnique
	{
		// Resolver-based convenience
		public IdentityRemoveAtCommand(Func<IdentityTrack<TItem>> resolveTrack, int removeIndex)
			: base(resolveTrack, removeIndex)
		{
		}

		// Direct references (capture-by-value)
		public IdentityRemoveAtCommand(IdentityTrack<TItem> track, int removeIndex)
			: this(() => track, removeIndex)
		{
		}
	}

	/// <summary>Remove an item from a track by Id or by instance.</summary>
	public class IdentityRemoveCommand<TItem> : Core.CommandCore.Contiguous.BaseContiguous.BaseRemoveCommand<IdentityTrack<TItem>, TItem>
		where TItem : class, IUnique
	{
		// Resolver-based convenience (multi-id)
		public IdentityRemoveCommand(Func<IdentityTrack<TItem>> resolveTrack, IEnumerable<Guid> itemIds)
			: base(resolveTrack, itemIds)
		{
		}

		// Direct references (collection, capture-by-value)
		public IdentityRemoveCommand(IdentityTrack<TItem> track, IEnumerable<TItem> items)
			: this(() => track, items.Select(i => i.Id))
		{
		}
	}

	/// <summary>Replace an Identity with another Item.</summary>
	public class IdentityReplaceCommand<TItem> : Core.CommandCore.Contiguous.BaseContiguous.BaseReplaceItemCommand<IdentityTrack<TItem>, TItem>
		where TItem : class, IUnique
	{
		// Resolver-based convenience
		public IdentityReplaceCommand(Func<IdentityTrack<TItem>> resolveTrack, Guid replaceItemId, TItem newItem)
			: base(resolveTrack, replaceItemId, newItem)
		{
		}

		// Direct references (capture-by-value)
		public IdentityReplaceCommand(IdentityTrack<TItem> track, TItem replaceItem, TItem newItem)
			: this(() => track, replaceItem.Id, newItem)
		{
		}
	}

	/// <summary>Resize an item using the shared resize pipeline.</summary>
	public class IdentityResizeCommand<TItem> : Core.CommandCore.Shared.BaseResizeCommand<IdentityTrack<TItem>, TItem>
		where TItem : class, IUnique, IResizable<TItem>
	{
		// Resolver-only
		public IdentityResizeCommand(Func<IdentityTrack<TItem>> resolveTrack, Guid itemId, int newLength)
			: base(resolveTrack, itemId, newLength, higherSpaces: null)
		{
		}

		// Direct reference overload (capture-by-value)
		public IdentityResizeCommand(IdentityTrack<TItem> track, TItem item, int newLength)
			: this(() => track, item.Id, newLength)
		{
		}
	}
}
