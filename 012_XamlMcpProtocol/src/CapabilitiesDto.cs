/*
 * Positional record holding product, protocol and framework versions plus a string-to-bool tool
 * map.
 */
using System.Collections.Generic;

namespace XamlMcp.Protocol;
/// <summary>
/// Record equality compares Tools by reference, not by its entries.
/// </summary>
public sealed record CapabilitiesDto(string Product, string ProductVersion, int ProtocolVersion, string FrameworkId, string FrameworkVersion, IReadOnlyDictionary<string,bool> Tools);
