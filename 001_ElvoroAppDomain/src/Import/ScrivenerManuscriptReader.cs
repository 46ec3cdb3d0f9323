using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Elvoro.AppDomain.Export.Docx;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Import;

/// <summary>
/// Reads a Scrivener project folder into scenes in binder order. A <c>.scriv</c> folder is read
/// through its <c>.scrivx</c> binder: texts and folders with text, synopsis or notes become scenes,
/// binder folders become Library folders, and the Trash is left out. A folder without a binder
/// is read as the transfer tree that Elvoro's own Scrivener export writes (numbered <c>.docx</c>
/// files under Manuscript and Research).
/// </summary>
public static class ScrivenerManuscriptReader
{
    private const string ManuscriptRoot = "Manuscript";
    private const string ResearchRoot = "Research";

    // The transfer export prefixes every binder entry with its one-based sibling index ("001 ").
    private static readonly Regex OrderedNamePrefix = new(@"^\d{3,} ", RegexOptions.CultureInvariant);

    // Destination groups whose text is not document prose.
    private static readonly HashSet<string> SkippedRtfDestinations = new(StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "fldinst", "footnote",
        "header", "headerl", "headerr", "headerf", "footer", "footerl", "footerr", "footerf",
        "listtable", "listoverridetable", "themedata", "xmlnstbl", "rsidtbl", "generator",
    };

    /// <summary>
    /// Reads the project at <paramref name="sourcePath"/>. The Manuscript scope keeps only the
    /// Draft folder; All keeps the whole binder. Failures surface as a
    /// <see cref="ScrivenerImportException"/> naming the project folder.
    /// </summary>
    public static IReadOnlyList<ManuscriptImportScene> Read(string sourcePath, ScrivenerImportScope scope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        string sourceName = Path.GetFileName(Path.TrimEndingDirectorySeparator(sourcePath));
        List<ManuscriptImportScene> scenes = new();
        try
        {
            string? binder = Directory.EnumerateFiles(sourcePath, "*.scrivx").Order(StringComparer.Ordinal).FirstOrDefault();
            if (binder is not null)
            {
                ReadProject(binder, scope, sourceName, scenes);
            }
            else if (Directory.Exists(Path.Combine(sourcePath, ManuscriptRoot)))
            {
                // The transfer tree: Manuscript first, then Research for the whole-binder scope.
                string[] roots = scope == ScrivenerImportScope.All ? [ManuscriptRoot, ResearchRoot] : [ManuscriptRoot];
                foreach (string root in roots)
                {
                    string directory = Path.Combine(sourcePath, root);
                    if (Directory.Exists(directory))
                    {
                        ReadTransferFolder(directory,
                            scope == ScrivenerImportScope.All ? [new ManuscriptImportFolder(Guid.NewGuid(), root)] : [], scenes);
                    }
                }
            }
            else
            {
                throw new ScrivenerImportException(
                    "Folder is not a Scrivener project: it holds no .scrivx binder.", string.Empty, sourceName);
            }
        }
        catch (XmlException)
        {
            throw new ScrivenerImportException("Scrivener binder cannot be read.", string.Empty, sourceName);
        }
        catch (Exception failure) when (failure is IOException
            or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            throw new ScrivenerImportException("Scrivener project cannot be opened.", string.Empty, sourceName);
        }

        return scenes;
    }

    private static void ReadProject(
        string binderPath, ScrivenerImportScope scope, string sourceName, List<ManuscriptImportScene> scenes)
    {
        XElement binder = XDocument.Load(binderPath).Root?.Element("Binder")
            ?? throw new ScrivenerImportException("Scrivener project has no binder.", string.Empty, sourceName);
        string projectFolder = Path.GetDirectoryName(binderPath)!;
        foreach (XElement item in binder.Elements("BinderItem"))
        {
            string type = (string?)item.Attribute("Type") ?? string.Empty;
            if (type == "TrashFolder" || (scope == ScrivenerImportScope.Manuscript && type != "DraftFolder"))
            {
                continue;
            }

            // With only the manuscript, the Draft folder's children sit at the Library root.
            ReadBinderItem(projectFolder, item, [], scope == ScrivenerImportScope.All, scenes);
        }
    }

    private static void ReadBinderItem(
        string projectFolder,
        XElement item,
        IReadOnlyList<ManuscriptImportFolder> path,
        bool becomesFolder,
        List<ManuscriptImportScene> scenes)
    {
        // Images, PDFs, web archives and other attachments are not imported.
        string type = (string?)item.Attribute("Type") ?? string.Empty;
        if (type != "Text" && !type.EndsWith("Folder", StringComparison.Ordinal))
        {
            return;
        }

        string title = ((string?)item.Element("Title"))?.Trim() ?? string.Empty;
        List<XElement> children = item.Element("Children")?.Elements("BinderItem").ToList() ?? [];
        string? uuid = (string?)item.Attribute("UUID");
        string? id = (string?)item.Attribute("ID");
        IReadOnlyList<ManuscriptImportFolder> innerPath = children.Count == 0 || !becomesFolder
            ? path
            : [.. path, new ManuscriptImportFolder(Guid.TryParse(uuid, out Guid folderId) ? folderId : Guid.NewGuid(), title)];

        // Scrivener 3 keeps a document in Files/Data/<UUID>/; older versions in Files/Docs/<ID>*.
        string? data = uuid is not null ? Path.Combine(projectFolder, "Files", "Data", uuid) : null;
        string? docs = id is not null ? Path.Combine(projectFolder, "Files", "Docs", id) : null;
        string text = RtfToText(ReadOptional(data is not null ? Path.Combine(data, "content.rtf") : docs + ".rtf"));
        string synopsis = ReadOptional(data is not null ? Path.Combine(data, "synopsis.txt") : docs + "_synopsis.txt").Trim();
        string notes = RtfToText(ReadOptional(data is not null ? Path.Combine(data, "notes.rtf") : docs + "_notes.rtf"));
        if (!string.IsNullOrWhiteSpace(text) || synopsis.Length > 0 || !string.IsNullOrWhiteSpace(notes))
        {
            scenes.Add(new ManuscriptImportScene(title, text, [], synopsis, notes) { LibraryFolderPath = innerPath });
        }

        foreach (XElement child in children)
        {
            ReadBinderItem(projectFolder, child, innerPath, true, scenes);
        }
    }

    private static string ReadOptional(string? path) =>
        path is not null && File.Exists(path) ? File.ReadAllText(path) : string.Empty;

    /// <summary>
    /// Reads one transfer folder: entries sort by their numbered names into binder order,
    /// subfolders become Library folders and each Word document one scene.
    /// </summary>
    private static void ReadTransferFolder(
        string directory, IReadOnlyList<ManuscriptImportFolder> path, List<ManuscriptImportScene> scenes)
    {
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(entry);
            if (Directory.Exists(entry))
            {
                ReadTransferFolder(entry, [.. path, new ManuscriptImportFolder(Guid.NewGuid(), OrderedNamePrefix.Replace(name, string.Empty))], scenes);
            }
            else if (name.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                string title = OrderedNamePrefix.Replace(Path.GetFileNameWithoutExtension(name), string.Empty);
                using FileStream stream = new(entry, FileMode.Open, FileAccess.Read, FileShare.Read);
                (string text, IReadOnlyList<FormatRun> runs) = DocxFragmentReader.ReadFragment(stream)
                    ?? throw new ScrivenerImportException("Word document in the transfer cannot be read.", title, name);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    scenes.Add(new ManuscriptImportScene(title, text, runs) { LibraryFolderPath = path });
                }
            }
        }
    }

    /// <summary>
    /// Plain text of an RTF document: paragraphs become newlines, <c>\'hh</c> bytes are decoded
    /// in the document's code page and <c>\uN</c> characters replace their fallbacks. Font,
    /// colour and other non-prose groups are skipped.
    /// </summary>
    internal static string RtfToText(string rtf)
    {
        StringBuilder text = new();
        Stack<(bool Skip, int FallbackLength)> groups = new();
        Encoding encoding = Encoding.Latin1;
        bool skip = false;
        int fallbackLength = 1;
        int pendingFallback = 0;

        void Emit(char character)
        {
            if (pendingFallback > 0)
            {
                pendingFallback--;
            }
            else if (!skip)
            {
                text.Append(character);
            }
        }

        for (int i = 0; i < rtf.Length; i++)
        {
            char c = rtf[i];
            if (c == '{')
            {
                groups.Push((skip, fallbackLength));
                continue;
            }

            if (c == '}')
            {
                (skip, fallbackLength) = groups.Count > 0 ? groups.Pop() : (skip, fallbackLength);
                pendingFallback = 0;
                continue;
            }

            if (c is '\r' or '\n')
            {
                continue;
            }

            if (c != '\\' || ++i >= rtf.Length)
            {
                Emit(c);
                continue;
            }

            c = rtf[i];
            if (c == '\'')
            {
                if (i + 2 < rtf.Length && byte.TryParse(rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out byte value))
                {
                    Emit(encoding.GetString([value])[0]);
                }

                i += 2;
                continue;
            }

            if (!char.IsAsciiLetter(c))
            {
                // Control symbols: "\*" marks an unknown destination; a backslash before a line
                // break is a paragraph in Cocoa RTF.
                switch (c)
                {
                    case '*': skip = true; break;
                    case '\n' or '\r': Emit('\n'); break;
                    case '~': Emit('\u00A0'); break;
                    case '_': Emit('\u2011'); break;
                    case '\\' or '{' or '}': Emit(c); break;
                }

                continue;
            }

            int start = i;
            while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
            string word = rtf[start..i];
            int numberStart = i;
            if (i < rtf.Length && rtf[i] == '-') i++;
            while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
            int? number = int.TryParse(rtf.AsSpan(numberStart, i - numberStart), out int parsed) ? parsed : null;
            // A single space ends a control word and belongs to it; anything else is read next.
            if (i >= rtf.Length || rtf[i] != ' ') i--;

            switch (word)
            {
                case "par" or "line" or "sect" or "page": Emit('\n'); break;
                case "tab": Emit('\t'); break;
                case "emdash": Emit('\u2014'); break;
                case "endash": Emit('\u2013'); break;
                case "lquote": Emit('\u2018'); break;
                case "rquote": Emit('\u2019'); break;
                case "ldblquote": Emit('\u201C'); break;
                case "rdblquote": Emit('\u201D'); break;
                case "bullet": Emit('\u2022'); break;
                case "uc": fallbackLength = number ?? 1; break;
                case "u" when number is { } code:
                    Emit((char)(code < 0 ? code + 65536 : code));
                    pendingFallback = fallbackLength;
                    break;
                case "ansicpg" when number is { } codePage:
                    encoding = CodePagesEncodingProvider.Instance.GetEncoding(codePage) ?? encoding;
                    break;
                case "mac":
                    encoding = CodePagesEncodingProvider.Instance.GetEncoding(10000) ?? encoding;
                    break;
                default:
                    skip |= SkippedRtfDestinations.Contains(word);
                    break;
            }
        }

        return text.ToString().Trim('\n');
    }
}
