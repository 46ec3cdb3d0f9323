/*
 * Names three appearance values, System, Light and Dark, with default underlying values 0, 1 and
 * 2.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Svg;
using SkiaSharp;
using Elvoro.Core.Structures;

namespace Elvoro.Persistence.ReadableExport;

public enum ReadableWebsiteAppearance
{
    System,
    Light,
    Dark
}
