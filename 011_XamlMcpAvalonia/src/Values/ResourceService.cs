using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Values;

/// <summary>
/// inspector.getResources backend. Enumerates the styling-host chain's own
/// <c>IResourceDictionary</c>s with their theme dictionaries, its <c>Styles</c>' resources,
/// and the merged dictionaries of each, with a depth cap of 8 on merged-dictionary
/// recursion and dedup by key. Resource values are resolved with <c>TryFindResource</c>
/// against the lookup host and its theme variant.
/// </summary>
public sealed class ResourceService
{
    private readonly NodeRegistry _nodes;

    /// <summary>Recursion cap for a <see cref="IResourceDictionary.MergedDictionaries"/> tree.</summary>
    private const int MergedDictionaryDepthCap = 8;

    public ResourceService(NodeRegistry nodes)
    {
        _nodes = nodes;
    }

    /// <summary>
    /// With a Ref, resources come from the node's host chain. Without one, only the application is
    /// read, and a missing application yields an empty, untruncated result.
    /// </summary>
    public ResourcesResult GetResources(ResourcesRequest request)
    {
        if (request.Ref is { } nodeRef)
        {
            var node = _nodes.Resolve(nodeRef);
            // The node is resolved before maxResources is checked, so an unknown ref is reported
            // ahead of a bad limit.
            RequirePositiveMaxResources(request.MaxResources);
            // Values are always resolved from the node itself when it is a resource host;
            // otherwise they come from the application. This means every row shows what the node
            // would actually see, not the value in the dictionary that declared the key.
            IResourceHost lookupHost =
                node as IResourceHost ?? Application.Current
                ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "No resource host is available.");
            // Only a StyledElement has a running theme variant. Other nodes resolve with a null
            // variant.
            var lookupVariant = node is StyledElement styled
                ? styled.ActualThemeVariant
                : (ThemeVariant?)null;
            return Collect(HostChain(node), lookupHost, lookupVariant, request.MaxResources);
        }

        RequirePositiveMaxResources(request.MaxResources);
        var application = Application.Current;
        if (application is null)
        {
            return new ResourcesResult(Array.Empty<ResourceInfoDto>(), false);
        }

        return Collect(new object[] { application }, application, HostSurfaces.ThemeVariantOf(application), request.MaxResources);
    }

    private static IEnumerable<object> HostChain(AvaloniaObject node) => LogicalHostChain.Walk(node);

    /// <summary>
    /// Rejects a non-positive <c>maxResources</c> before any resource is read.
    /// </summary>
    private static void RequirePositiveMaxResources(int maxResources)
    {
        if (maxResources <= 0)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "MaxResources must be positive.");
        }
    }

    /// <summary>
    /// Keys are deduplicated across the whole chain, so an inner definition hides an outer one with
    /// the same key. definedIn therefore names the innermost host that declares the key.
    /// </summary>
    private static ResourcesResult Collect(
        IEnumerable<object> hosts,
        IResourceHost lookupHost,
        ThemeVariant? lookupVariant,
        int maxResources)
    {
        var seenKeys = new HashSet<object>();
        var rows = new List<ResourceInfoDto>();
        var truncated = false;

        foreach (var host in hosts)
        {
            if (truncated)
            {
                break;
            }

            var definedIn = host is Application ? "Application" : host.GetType().Name;
            var variant = HostSurfaces.ThemeVariantOf(host);
            foreach (var key in EnumerateHostKeys(host, variant))
            {
                // The duplicate check comes before the cap check, so repeated keys never count
                // toward maxResources.
                if (!seenKeys.Add(key))
                {
                    continue;
                }

                // Truncation is set only when another new key exists beyond the cap. Exactly
                // maxResources distinct keys therefore report truncated as false.
                if (rows.Count >= maxResources)
                {
                    truncated = true;
                    break;
                }

                rows.Add(BuildRow(lookupHost, lookupVariant, key, definedIn));
            }
        }

        return new ResourcesResult(rows, truncated);
    }

    /// <summary>
    /// A host contributes, in order: its own <see cref="IResourceDictionary"/> surface
    /// (with its theme dictionaries), its <c>Styles</c>' own resources, and each style's
    /// own resources.
    /// </summary>
    private static IEnumerable<object> EnumerateHostKeys(object host, ThemeVariant? hostVariant)
    {
        // The order here sets precedence for dedup: the host's own dictionary first, then the
        // styles collection's resources, then each Style's resources.
        var dictionary = HostSurfaces.ResourcesOf(host);
        if (dictionary is not null)
        {
            foreach (var key in EnumerateKeys(dictionary, hostVariant))
            {
                yield return key;
            }
        }

        var styles = HostSurfaces.StylesOf(host);
        if (styles is not null)
        {
            foreach (var key in EnumerateOwnAndMergedKeys(styles.Resources))
            {
                yield return key;
            }

            foreach (var style in styles)
            {
                // Only Style instances are read for resources. Other IStyle kinds contribute no
                // keys.
                if (style is Style richStyle)
                {
                    foreach (var key in EnumerateOwnAndMergedKeys(richStyle.Resources))
                    {
                        yield return key;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A dictionary's own keys plus its merged-dictionary tree up to
    /// <see cref="MergedDictionaryDepthCap"/> levels.
    /// </summary>
    private static IEnumerable<object> EnumerateOwnAndMergedKeys(IResourceDictionary resources)
    {
        foreach (var key in resources.Keys)
        {
            yield return key;
        }

        // Merged recursion starts at depth 1, so with the cap of 8 the nested levels 1 through 8
        // are read and deeper ones are silently skipped. The cap also bounds cyclic merges.
        foreach (var key in EnumerateMergedKeys(resources.MergedDictionaries, 1))
        {
            yield return key;
        }
    }

    /// <summary>
    /// A surface's dictionary keys: its own and merged keys, then the keys of its
    /// theme dictionaries.
    /// </summary>
    private static IEnumerable<object> EnumerateKeys(IResourceDictionary resources, ThemeVariant? hostVariant)
    {
        foreach (var key in EnumerateOwnAndMergedKeys(resources))
        {
            yield return key;
        }

        foreach (var key in EnumerateThemeDictionaryKeys(resources, hostVariant))
        {
            yield return key;
        }
    }

    /// <summary>
    /// The keys of the theme dictionary declared for the host's running variant, if any,
    /// then those of the declared default-theme dictionary.
    /// </summary>
    private static IEnumerable<object> EnumerateThemeDictionaryKeys(IResourceDictionary resources, ThemeVariant? hostVariant)
    {
        // The running variant's dictionary is read before the Default one, so a key present in
        // both is attributed to the variant-specific entry by dedup.
        if (hostVariant is not null && TryGetThemeDictionary(resources, hostVariant, out var themeDictionary))
        {
            foreach (var key in themeDictionary.Keys)
            {
                yield return key;
            }
        }

        // The Default theme dictionary is read even when the host variant is null or is itself
        // Default. In that case dedup drops the repeated keys.
        if (TryGetThemeDictionary(resources, ThemeVariant.Default, out var defaultDictionary))
        {
            foreach (var key in defaultDictionary.Keys)
            {
                yield return key;
            }
        }
    }

    /// <summary>
    /// Reads <paramref name="variant"/>'s declared theme dictionary. A <c>false</c> result
    /// means none was declared for this variant, or the declared provider is not an
    /// <see cref="IResourceDictionary"/>.
    /// </summary>
    private static bool TryGetThemeDictionary(
        IResourceDictionary resources,
        ThemeVariant variant,
        out IResourceDictionary dictionary)
    {
        if (resources.ThemeDictionaries.TryGetValue(variant, out var provider)
            && provider is IResourceDictionary themeDictionary)
        {
            dictionary = themeDictionary;
            return true;
        }

        dictionary = null!;
        return false;
    }

    private static IEnumerable<object> EnumerateMergedKeys(
        IList<IResourceProvider> mergedDictionaries,
        int depth)
    {
        if (depth > MergedDictionaryDepthCap)
        {
            yield break;
        }

        foreach (var provider in mergedDictionaries)
        {
            if (provider is not IResourceDictionary merged)
            {
                // A provider that is not a dictionary has no keys to enumerate.
                continue;
            }

            foreach (var key in merged.Keys)
            {
                yield return key;
            }

            // Depth-first order: each merged dictionary's own keys come before those of its nested
            // merges.
            foreach (var nestedKey in EnumerateMergedKeys(merged.MergedDictionaries, depth + 1))
            {
                yield return nestedKey;
            }
        }
    }

    private static ResourceInfoDto BuildRow(
        IResourceHost lookupHost,
        ThemeVariant? variant,
        object key,
        string definedIn)
    {
        // A key that does not resolve from the lookup host under this variant is reported with an
        // encoded null value rather than being dropped.
        var value = lookupHost is not null
            && lookupHost.TryFindResource(key, variant, out var resolved)
                ? ValueCodec.Encode(resolved)
                : ValueCodec.Encode(null);
        return new ResourceInfoDto(StringifyKey(key), definedIn, value);
    }

    private static string StringifyKey(object key)
    {
        try
        {
            // IFormattable keys are stringified with the invariant culture so the output does not
            // vary with locale. A null result or a throwing ToString falls back to the key's type
            // name in angle brackets.
            return key is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture) ?? $"<{key.GetType().Name}>"
                : key.ToString() ?? $"<{key.GetType().Name}>";
        }
        catch (Exception)
        {
            return $"<{key.GetType().Name}>";
        }
    }
}
