/*
 * Checks a media inventory against the entry names actually present in the package. Each asset
 * needs a non-empty, unique id and a MIME type. Its IsAvailable flag must agree with whether it
 * has an entry name. Available assets must have pixel dimensions within the admission policy's
 * limits, and unavailable assets must have none. Entry names must follow the canonical form for
 * their asset and be unique. Finally, the set of entry names must equal the package's entries
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elvoro.Viewer.Contracts.Media;

namespace Elvoro.Viewer.Contracts.Validation;

internal static class MediaValidator
{
    internal static void Validate(
        ViewerAssetInventory inventory,
        IReadOnlyCollection<string> availableEntries)
    {
        if (inventory.Assets == null || inventory.Assets.Any(asset => asset == null))
        {
            throw new InvalidDataException("Viewer media inventory is incomplete.");
        }
        var assetIds = new HashSet<Guid>();
        var entries = new HashSet<string>(StringComparer.Ordinal);
        foreach (var asset in inventory.Assets)
        {
            // Availability and entry name must agree: an available asset has an entry name and an
            // unavailable one has none.
            if (asset.AssetId == Guid.Empty || !assetIds.Add(asset.AssetId) ||
                string.IsNullOrWhiteSpace(asset.MimeType) || asset.IsAvailable != (asset.EntryName != null))
            {
                throw new InvalidDataException("Viewer media identity or metadata is invalid.");
            }
            // Availability must travel with dimensions inside the supported
            // raster ceiling: an available asset with missing or oversized
            // pixel dimensions is a packaging defect. An unavailable asset
            // carries none.
            if (asset.IsAvailable)
            {
                // The area is multiplied in long so that two large int dimensions cannot overflow
                // before they are compared with the area ceiling.
                if (asset.PixelWidth is not (> 0 and <= MediaAdmissionPolicy.MaxPixelWidth)
                    || asset.PixelHeight is not (> 0 and <= MediaAdmissionPolicy.MaxPixelHeight)
                    || (long)asset.PixelWidth.Value * asset.PixelHeight.Value > MediaAdmissionPolicy.MaxPixelArea)
                {
                    throw new InvalidDataException("Viewer media pixel dimensions are missing or exceed the supported raster ceiling.");
                }
            }
            else if (asset.PixelWidth != null || asset.PixelHeight != null)
            {
                throw new InvalidDataException("Viewer media identity or metadata is invalid.");
            }
            if (asset.EntryName is { } entryName)
            {
                if (!IsCanonicalEntry(entryName, asset.AssetId) || !entries.Add(entryName))
                {
                    throw new InvalidDataException("Viewer media entry name is invalid.");
                }
            }
        }
        // SetEquals fails both when the package holds a file no asset references and when an asset
        // references a missing file. Duplicates in availableEntries collapse and are not reported.
        if (!entries.SetEquals(availableEntries))
        {
            throw new InvalidDataException("Viewer packaged-media inventory is invalid.");
        }
    }

    private static bool IsCanonicalEntry(string entryName, Guid assetId)
    {
        // The "D" format writes the id as lowercase hex in hyphenated groups, so the prefix is
        // "assets/", then the id, then a dot.
        var prefix = $"assets/{assetId:D}.";
        // This caps the extension at the contract's maximum length.
        if (!entryName.StartsWith(prefix, StringComparison.Ordinal) ||
            entryName.Length > prefix.Length + ViewerArtifactContract.MaximumAssetExtensionLength)
        {
            return false;
        }
        var extension = entryName.AsSpan(prefix.Length);
        // The extension must be non-empty and hold only lowercase ASCII letters and digits. For
        // example, ".png" passes, while ".PNG" and ".tar.gz" fail, because a dot is neither a
        // letter nor a digit.
        return extension.Length > 0 && extension.ToString().All(character =>
            char.IsAsciiLetterOrDigit(character) && !char.IsUpper(character));
    }
}
