using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.Core.Analytics.Consensus
{
    /// <summary>
    /// Pure consensus calculation over immutable passage marks to entirely declarative hotspot descriptions.
    /// </summary>
    /// <remarks>
    /// This class can be freely tested without user interfaces, WebAssembly, or persistence.
    /// </remarks>
    public static class PassageConsensusCalculator
    {
        /// <summary>
        /// Computes immutable consensus hotspots.
        /// </summary>
        /// <param name="marks">
        /// Marks known after current privacy decisions, approximation decisions, and the reference
        /// revision's length compatibility are applied. Missing lengths can be preserved as
        /// non-positive values; those marks are ignored.
        /// </param>
        /// <param name="coveredReaderCount">
        /// Number of distinct readers who remain represented, so readers who react to every visible
        /// hotspot are not erased.
        /// </param>
        /// <returns>Hotspots sorted by descending agreement, then by reading order.</returns>
        public static IReadOnlyList<PassageHotspot> Compute(
            IReadOnlyList<PassageMark> marks,
            int coveredReaderCount,
            ConsensusOptions options)
        {
            // Null lists and options throw here; an empty list is allowed and yields no hotspots.
            ArgumentNullException.ThrowIfNull(marks);
            ArgumentNullException.ThrowIfNull(options);
            ArgumentOutOfRangeException.ThrowIfNegative(coveredReaderCount);
            ArgumentOutOfRangeException.ThrowIfNegative(options.AdjacencyToleranceCharacters);
            ArgumentOutOfRangeException.ThrowIfNegative(options.MinimumReaders);

            // Only placed marks with a positive length and a non-negative start take part. Sorting
            // by start, then end, then id makes the cluster sweep depend only on the input, not on
            // its order.
            var placed = marks
                .Where(mark => mark.Length > 0 && mark.Start >= 0)
                .Select(mark =>
                {
                    // The key is trimmed on a copy; the caller's marks are left as given. Null and
                    // whitespace-only keys become empty and are dropped by the next filter.
                    return mark with { ReaderKey = (mark.ReaderKey ?? string.Empty).Trim() };
                })
                .Where(mark => mark.ReaderKey.Length > 0)
                .OrderBy(mark => mark.Start)
                .ThenBy(mark => mark.End)
                .ThenBy(mark => mark.MarkId)
                .ToList();
            if (placed.Count == 0)
            {
                return Array.Empty<PassageHotspot>();
            }

            // Reader count is the main rank and comment count breaks ties, with earlier passages
            // first. A MinimumReaders of zero keeps every cluster.
            return BuildClusters(placed, options.AdjacencyToleranceCharacters)
                .Select(cluster => BuildHotspot(cluster, coveredReaderCount))
                .Where(hotspot => hotspot.ReaderCount >= options.MinimumReaders)
                .OrderByDescending(hotspot => hotspot.ReaderCount)
                .ThenByDescending(hotspot => hotspot.CommentCount)
                .ThenBy(hotspot => hotspot.Start)
                .ToList();
        }

        private static List<List<PassageMark>> BuildClusters(List<PassageMark> placed, int toleranceCharacters)
        {
            var clusters = new List<List<PassageMark>>();
            var current = new List<PassageMark> { placed[0] };
            // clusterEnd is the furthest end seen so far in the cluster, not the end of the last
            // mark. A short mark nested in a long one therefore cannot close the cluster early.
            int clusterEnd = placed[0].End;
            for (int sourceIndex = 1; sourceIndex < placed.Count; sourceIndex++)
            {
                var mark = placed[sourceIndex];
                // A gap larger than the tolerance starts a new cluster. For example, with a
                // cluster ending at 100 and a tolerance of 5, a mark starting at 105 joins and one
                // starting at 106 does not.
                if (mark.Start > clusterEnd + toleranceCharacters)
                {
                    clusters.Add(current);
                    current = new List<PassageMark>();
                    clusterEnd = mark.End;
                }

                current.Add(mark);
                clusterEnd = Math.Max(clusterEnd, mark.End);
            }

            clusters.Add(current);
            return clusters;
        }

        private static PassageHotspot BuildHotspot(List<PassageMark> cluster, int coveredReaderCount)
        {
            // Reader keys are grouped without regard to case, so "Ana" and "ana" count as one
            // reader.
            var readerGroups = cluster.GroupBy(mark => mark.ReaderKey, StringComparer.OrdinalIgnoreCase).ToList();
            var (start, length) = DensestOverlap(cluster);
            return new PassageHotspot(
                start,
                length,
                readerGroups.Count,
                Math.Max(coveredReaderCount, readerGroups.Count),
                cluster.Count,
                cluster.Count(mark => mark.HasComment),
                readerGroups.Count(reader => reader.All(mark => mark.IsApproximate)),
                RankedCodes(cluster.Select(mark => mark.ReactionCode)),
                cluster
                    .OrderBy(mark => mark.Start)
                    .ThenBy(mark => mark.ReaderKey, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(mark => mark.MarkId)
                    .Select(mark => mark.MarkId)
                    .ToList());
        }

        private static (int Start, int Length) DensestOverlap(List<PassageMark> cluster)
        {
            var offsets = cluster.SelectMany(mark => new[] { mark.Start, mark.End }).Distinct().OrderBy(offset => offset).ToList();
            (int Depth, int Start, int Length) best = (0, cluster[0].Start, cluster[0].Length);
            int previousDepth = -1;
            int previousStart = 0;
            for (int index = 0; index < offsets.Count - 1; index++)
            {
                int from = offsets[index];
                int to = offsets[index + 1];
                int depth = DepthAt(cluster, from, to);
                // previousStart marks where the current run of equal depth began. Adjacent
                // segments at the same depth therefore merge into one longer candidate span.
                if (depth != previousDepth)
                {
                    previousDepth = depth;
                    previousStart = from;
                }

                if (depth <= 0)
                {
                    continue;
                }

                int length = to - previousStart;
                // A greater depth wins. At equal depth the longer run wins, and on a tie the
                // earlier run is kept.
                if (depth > best.Depth || (depth == best.Depth && length > best.Length))
                {
                    best = (depth, previousStart, length);
                }
            }

            return (best.Start, best.Length);
        }

        private static int DepthAt(List<PassageMark> cluster, int from, int to) =>
            cluster
                .Where(mark => mark.Start <= from && mark.End >= to)
                .Select(mark => mark.ReaderKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

        /// <summary>
        /// Codes are ordered by frequency, most frequent first, and ties are broken by the smaller
        /// code. Null codes are skipped.
        /// </summary>
        private static IReadOnlyList<int> RankedCodes(IEnumerable<int?> codes) =>
            codes
                .Where(code => code.HasValue)
                .Select(code => code!.Value)
                .GroupBy(code => code)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key)
                .Select(group => group.Key)
                .ToList();
    }
}
