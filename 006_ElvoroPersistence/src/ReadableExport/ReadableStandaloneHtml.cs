/*
 * Renders a readable export package's website presentation as self-contained HTML, either as one
 * page (Render, RenderToAsync) or as a set of files with an index page (RenderFolder). Content is
 * first turned into Slide records, each pairing a navigation label, kicker and CSS class with a
 * delegate that writes its body. RenderDocument then writes the shared head through AppendStart, a
 * sidebar whose links point to #page-N anchors, and one article per slide. Images are inlined as
 * base64 data URIs taken from the package's asset descriptors. Markdown text goes through a small
 * line-based converter that HTML-encodes everything before adding back a few tags.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Elvoro.AppDomain.Library.Reading;

namespace Elvoro.Persistence.ReadableExport;

public static partial class ReadableStandaloneHtml
{
    /// <summary>
    /// UTF-8 with no byte order mark (first argument false) and throwing on invalid data (second
    /// argument true), so a title holding a lone surrogate makes encoding fail instead of silently
    /// writing a replacement character.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Thin wrapper that writes each piece straight into the TextWriter and returns itself so calls
    /// can be chained. Copies of the struct share the same writer, so passing it by value to helper
    /// methods still appends to one output.
    /// </summary>
    private readonly struct HtmlBuilder(TextWriter writer)
    {
        public HtmlBuilder Append(string value) { writer.Write(value); return this; }
        public HtmlBuilder Append(char value) { writer.Write(value); return this; }
        public HtmlBuilder Append(int value) { writer.Write(value); return this; }
    }

    /// <summary>
    /// Builds the whole page in memory as a string and encodes it once at the end. When options is
    /// null, a fixed default set is used with System appearance and "Segoe UI". No home link is
    /// passed, so the page has no "Story home" entry.
    /// </summary>
    public static byte[] Render(ReadableExportPackage package, ReadableWebsiteOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        options ??= new ReadableWebsiteOptions(true, true, true, true, false, false, false, false, ReadableWebsiteAppearance.System, "Segoe UI");
        var slides = BuildSlides(package.WebsitePresentation, options);
        var writer = new StringWriter();
        RenderDocument(new HtmlBuilder(writer), package, package.WebsitePresentation.Title, slides, null, options.IncludeImages, options.Appearance, options.FontFamily);
        return Utf8.GetBytes(writer.ToString());
    }

    /// <summary>
    /// Streaming version of Render that writes straight to the caller's stream. The token is only
    /// handed to the final flush, because the markup itself is written synchronously in
    /// RenderDocument.
    /// </summary>
    internal static async Task RenderToAsync(Stream destination, ReadableExportPackage package, ReadableWebsiteOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(package);
        options ??= new ReadableWebsiteOptions(true, true, true, true, false, false, false, false, ReadableWebsiteAppearance.System, "Segoe UI");
        var slides = BuildSlides(package.WebsitePresentation, options);
        await WriteDocumentAsync(destination, package, package.WebsitePresentation.Title, slides, null, options.IncludeImages, options.Appearance, options.FontFamily, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one complete page to the stream and is also the deferred write action behind every
    /// folder page built by Page.
    /// </summary>
    private static async Task WriteDocumentAsync(
        Stream destination,
        ReadableExportPackage package,
        string title,
        IReadOnlyList<Slide> slides,
        string? homeHref,
        bool includeImages,
        ReadableWebsiteAppearance appearance,
        string fontFamily,
        CancellationToken cancellationToken)
    {
        // leaveOpen keeps the caller's stream open after the writer is disposed; await using still
        // flushes and releases the writer itself.
        await using var writer = new StreamWriter(destination, Utf8, leaveOpen: true);
        RenderDocument(new HtmlBuilder(writer), package, title, slides, homeHref, includeImages, appearance, fontFamily);
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes already-rendered markup, used for index.html, whose content is built before its file
    /// entry is yielded.
    /// </summary>
    private static async Task WriteUtf8Async(Stream destination, string content, CancellationToken cancellationToken)
    {
        var bytes = Utf8.GetBytes(content);
        await destination.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The null check sits outside the iterator, so a null package throws when this is called
    /// rather than on the first MoveNext. The default options here differ from Render's defaults in
    /// the fifth flag.
    /// </summary>
    public static IEnumerable<ReadableWebsiteFile> RenderFolder(ReadableExportPackage package, ReadableWebsiteOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        return RenderFolderCore(package, options ?? new ReadableWebsiteOptions(true, true, true, true, true, false, false, false, ReadableWebsiteAppearance.System, "Segoe UI"));
    }

    /// <summary>
    /// Lazy iterator over the site's files. Each section (manuscript, tags, notes) is emitted only
    /// when it is enabled and non-empty. It becomes either one page per item under a subfolder,
    /// linking home through "../index.html", or one combined page at the root, linking to
    /// "index.html". Every emitted page also adds an entry to indexLinks. index.html is yielded
    /// last, so it only appears if the caller enumerates to the end.
    /// </summary>
    private static IEnumerable<ReadableWebsiteFile> RenderFolderCore(ReadableExportPackage package, ReadableWebsiteOptions options)
    {
        var presentation = package.WebsitePresentation;
        var indexLinks = new List<(string Group, string Title, string Path)>();
        if (options.IncludeManuscript && presentation.Manuscript.Count > 0)
        {
            if (options.SeparateScenes)
            {
                // UniqueFileNames returns exactly one name per title in input order, so
                // names[index] belongs to Manuscript[index].
                var names = UniqueFileNames(presentation.Manuscript.Select(scene => scene.Title));
                for (var index = 0; index < presentation.Manuscript.Count; index++)
                {
                    var path = "manuscript/" + names[index];
                    yield return Page(package, path, presentation.Manuscript[index].Title,
                        [SceneSlide(presentation.Manuscript[index])], "../index.html", options);
                    // Single-scene pages are grouped under "Manuscript" on the index, while the
                    // combined page below goes under "Story".
                    indexLinks.Add(("Manuscript", presentation.Manuscript[index].Title, path));
                }
            }
            else
            {
                yield return Page(package, "manuscript.html", "Manuscript", [ManuscriptSlide(presentation.Manuscript)], "index.html", options);
                indexLinks.Add(("Story", "Manuscript", "manuscript.html"));
            }
        }

        if (options.IncludeTags && presentation.Tags.Count > 0)
        {
            if (options.SeparateTags)
            {
                var names = UniqueFileNames(presentation.Tags.Select(tag => tag.Name));
                for (var index = 0; index < presentation.Tags.Count; index++)
                {
                    var path = "tags/" + names[index];
                    yield return Page(package, path, presentation.Tags[index].Name,
                        [TagSlide(presentation.Tags[index])], "../index.html", options);
                    // Per-tag pages are grouped on the index by their tag type name, so tags of
                    // one type share a heading.
                    indexLinks.Add((presentation.Tags[index].TypeName, presentation.Tags[index].Name, path));
                }
            }
            else
            {
                // The combined tags page holds one slide per tag, each reachable through its own
                // sidebar link.
                yield return Page(package, "tags.html", "Tags", presentation.Tags.Select(TagSlide).ToArray(), "index.html", options);
                indexLinks.Add(("Story", "Tags", "tags.html"));
            }
        }

        if (options.IncludeNotes && presentation.Notes.Count > 0)
        {
            if (options.SeparateNotes)
            {
                var names = UniqueFileNames(presentation.Notes.Select(note => note.Title));
                for (var index = 0; index < presentation.Notes.Count; index++)
                {
                    var path = "notes/" + names[index];
                    yield return Page(package, path, presentation.Notes[index].Title,
                        [NoteSlide(presentation.Notes[index])], "../index.html", options);
                    // Notes with a blank folder path fall back to the "Notes" group, so they never
                    // appear under an empty heading.
                    var group = string.IsNullOrWhiteSpace(presentation.Notes[index].FolderPath) ? "Notes" : presentation.Notes[index].FolderPath;
                    indexLinks.Add((group, presentation.Notes[index].Title, path));
                }
            }
            else
            {
                yield return Page(package, "notes.html", "Notes", presentation.Notes.Select(NoteSlide).ToArray(), "index.html", options);
                indexLinks.Add(("Story", "Notes", "notes.html"));
            }
        }

        // The index is rendered only after every section has been yielded, because it needs the
        // full list of links.
        var indexContent = RenderIndex(presentation.Title, indexLinks, options.Appearance, options.FontFamily);
        yield return new ReadableWebsiteFile("index.html", (destination, cancellationToken) => WriteUtf8Async(destination, indexContent, cancellationToken));
    }

    /// <summary>
    /// Slides are built when the file entry is created, but the HTML is only produced when the
    /// returned write delegate runs against a destination stream.
    /// </summary>
    private static ReadableWebsiteFile Page(
        ReadableExportPackage package,
        string path,
        string title,
        IReadOnlyList<Slide> slides,
        string? homeHref,
        ReadableWebsiteOptions options) => new(
            path,
            (destination, cancellationToken) => WriteDocumentAsync(
                destination, package, title, slides, homeHref, options.IncludeImages, options.Appearance, options.FontFamily, cancellationToken));

    /// <summary>
    /// The slide order fixes the anchor numbers: the cover is always page-1, followed by the
    /// combined manuscript (only when scenes exist), then one slide per tag and one per note. Tags
    /// and notes need no count check, because an empty sequence adds nothing.
    /// </summary>
    private static IReadOnlyList<Slide> BuildSlides(ReadableWebsitePresentation presentation, ReadableWebsiteOptions options)
    {
        var slides = new List<Slide>();
        slides.Add(CoverSlide(presentation.Title));
        if (options.IncludeManuscript && presentation.Manuscript.Count > 0) slides.Add(ManuscriptSlide(presentation.Manuscript));
        if (options.IncludeTags) slides.AddRange(presentation.Tags.Select(TagSlide));
        if (options.IncludeNotes) slides.AddRange(presentation.Notes.Select(NoteSlide));
        return slides;
    }

    /// <summary>
    /// The cover uses the story title both as its navigation label and as its heading, and ignores
    /// the asset map and image flag.
    /// </summary>
    private static Slide CoverSlide(string title) => new(title, "Story", "cover", (builder, _, _) =>
    {
        builder.Append("<h1>").Append(Encode(title)).Append("</h1>");
    });

    /// <summary>
    /// Glyph names passed to ReadableExportGlyphSvg.Resolve; NoteSectionGlyph also serves as the
    /// CSS class of note slides.
    /// </summary>
    private const string ManuscriptSectionGlyph = "file-text";
    private const string NoteSectionGlyph = "note";

    /// <summary>
    /// Light palette values are defined on :root. The dark palette applies either through the
    /// theme-dark class or through the prefers-color-scheme media query unless theme-light is set,
    /// which matches what AppearanceClass writes. --export-font comes from AppendStart, --tag from
    /// RenderTag and --depth from tag article blocks. Narrow screens drop the fixed sidebar, and
    /// print hides it.
    /// </summary>
    private const string Styles = ":root{color-scheme:light dark;font-family:var(--export-font);--background:#EBE6E0;--layer:#DCD1C6;--layer-alt:#D0C0AF;--card:#F3F0ED;--hover:#D8CABB;--stroke:#C6AE95;--text:#432D19;--text-secondary:#6A4C2F;--text-tertiary:#926F4F;--accent:#806039;--on-accent:#FFF8ED;--note:#8A6D4F;--shadow:#20000000}*{box-sizing:border-box}html{scroll-behavior:smooth}body{margin:0;background:var(--background);color:var(--text)}aside{position:fixed;inset:0 auto 0 0;width:17rem;padding:1.4rem;background:var(--layer);border-right:1px solid var(--stroke);overflow:auto}.brand{padding:.5rem .55rem 1.2rem;border-bottom:1px solid var(--stroke);margin-bottom:.75rem}.brand strong{display:block;overflow:hidden;text-overflow:ellipsis;font-size:.9rem;font-weight:600}nav{display:grid;gap:.3rem}nav a{display:grid;padding:.7rem .8rem;border-radius:.375rem;color:var(--text-secondary);text-decoration:none;font-size:.88rem}nav a span{color:var(--text-tertiary);font-size:.68rem;text-transform:uppercase;letter-spacing:.1em}nav a:hover{background:var(--hover);color:var(--text)}nav a.home{display:block;margin-bottom:.7rem;color:var(--accent)}.deck{margin-left:17rem}.slide{min-height:100vh;padding:clamp(2rem,5vw,5rem);scroll-snap-align:start;display:flex;flex-direction:column;justify-content:center}.cover{text-align:center;align-items:center;background:var(--layer)}.cover h1,.index-cover h1{font-size:clamp(2.8rem,8vw,7rem);line-height:1;max-width:13ch;margin:.2em 0;font-weight:600}.eyebrow{text-transform:uppercase;letter-spacing:.1em;font-size:.72rem;color:var(--text-tertiary);margin:0}.section-title,.tag-banner{display:flex;align-items:center;gap:1.2rem;margin-bottom:1.4rem}.section-title h1,.tag-banner h1{font-size:clamp(2rem,5vw,4.2rem);font-weight:600;margin:.08em 0}.section-icon{display:grid;place-items:center;width:4rem;height:4rem;border-radius:.375rem;background:var(--accent);color:var(--on-accent)}.section-icon svg{width:2.2rem;height:2.2rem}.note-icon{background:var(--note)}.paper,.app-card{background:var(--card);color:var(--text);border:1px solid var(--stroke);border-radius:.375rem;box-shadow:0 .5rem 1.5rem var(--shadow)}.paper{width:min(54rem,100%);margin:0 auto;padding:clamp(1.7rem,5vw,4.7rem)}.paper p,.field-body p,.note-paper p{font-size:1.02rem;line-height:1.7}.paper h2{margin:2.5rem 0 1rem;font-size:1.45rem}.paper h2:first-child{margin-top:0}.manuscript-scene+.manuscript-scene{border-top:1px solid var(--stroke);margin-top:3rem;padding-top:1rem}.scene-consequences{margin-top:2rem;padding-top:1.2rem;border-top:1px dashed var(--stroke)}.scene-consequences h3{margin:0 0 .9rem;font-size:.72rem;text-transform:uppercase;letter-spacing:.1em;color:var(--text-tertiary)}.consequence{padding:.8rem 0}.consequence+.consequence{border-top:1px solid var(--stroke)}.consequence-facts{display:flex;flex-wrap:wrap;gap:.5rem;margin-bottom:.5rem}.consequence-chip{display:inline-flex;gap:.35rem;align-items:baseline;padding:.2rem .6rem;border-radius:999px;background:var(--layer-alt);border:1px solid var(--stroke);font-size:.78rem}.consequence-chip span{color:var(--text-tertiary);text-transform:uppercase;font-size:.62rem;letter-spacing:.06em}.consequence-subjects{margin:0 0 .4rem;color:var(--text-secondary);font-size:.88rem;font-style:italic}.tag-shell{width:min(78rem,100%);margin:auto}.tag-banner{position:relative;border-radius:.375rem;padding:1.2rem 1.4rem;background:var(--layer-alt);border:1px solid var(--stroke);border-left:.35rem solid var(--tag);box-shadow:0 .5rem 1.5rem var(--shadow)}.tag-name p{margin:0;color:var(--text-secondary)}.tag-name h1{font-size:clamp(2rem,4vw,3.8rem)}.portrait{width:6rem;height:6rem;object-fit:cover;border-radius:.375rem;border:3px solid var(--tag)}.identity-icon,.glyph-icon{width:4.5rem;height:4.5rem;border-radius:.375rem;object-fit:cover;padding:.65rem}.identity-icon{background:var(--tag)}.glyph-icon{display:grid;place-items:center;background:var(--card);border:1px solid var(--stroke)}.glyph-icon svg{width:100%;height:100%}.identity-dot{width:2.2rem;height:2.2rem;border-radius:50%;background:var(--tag)}.corner-icon{position:absolute;right:1rem;bottom:-1rem;width:2.8rem;height:2.8rem;border-radius:.375rem;object-fit:cover;border:3px solid var(--layer-alt)}.badge{display:inline-block;margin-top:.45rem;padding:.25rem .55rem;border-radius:999px;background:var(--tag);color:var(--on-accent);font-size:.72rem;font-weight:700}.tag-grid{display:grid;grid-template-columns:minmax(0,2fr) minmax(15rem,1fr);gap:1rem}.app-card{padding:1.35rem}.article h2{margin:1.2rem 0 .7rem calc((var(--depth) - 1)*1rem);padding:.55rem .75rem;font-size:1.35rem;background:var(--layer);border-left:.25rem solid var(--tag);border-radius:.25rem}.article h3{margin:1rem 0 .25rem calc(var(--depth)*1rem);padding-left:.75rem;border-left:1px solid var(--stroke);color:var(--text-secondary);font-size:.92rem;text-transform:uppercase;letter-spacing:.08em}.article hr{border:0;border-top:1px solid var(--stroke);margin:1.2rem 0}.field-body{margin-left:calc(var(--depth)*1rem);padding-left:.75rem;border-left:1px solid var(--stroke)}.empty{color:var(--text-tertiary);font-style:italic}.reference-column{position:static;width:auto;padding:0;background:none;border:0;display:grid;gap:1rem;align-content:start;overflow:visible}.link-group h2{font-size:.75rem;text-transform:uppercase;letter-spacing:.1em;color:var(--text-tertiary);margin:0 0 .7rem}.tag-link{display:flex;gap:.65rem;align-items:center;padding:.4rem 0}.tag-link>span{width:.75rem;height:.75rem;border-radius:50%;flex:none}.tag-link strong,.tag-link small{display:block}.tag-link small{color:var(--text-tertiary)}.gallery-image,.note-image{max-width:100%;max-height:24rem;object-fit:contain;border-radius:.375rem;margin:.5rem .6rem .5rem 0;background:var(--layer-alt)}.note-layout{display:grid;grid-template-columns:minmax(0,2fr) minmax(14rem,1fr);gap:1rem}.note-paper{margin:0}.note-gallery{position:static;width:auto;padding:0;background:none;border:0;overflow:visible;display:grid;gap:1rem}.note-image{width:100%;margin:0}.index-page{min-height:100vh;display:grid;place-items:center;padding:2rem;background:var(--background)}.index-cover{width:min(70rem,100%);text-align:center}.index-links{display:grid;grid-template-columns:repeat(auto-fit,minmax(15rem,1fr));gap:1rem;margin-top:3rem;text-align:left}.index-group{display:grid;align-content:start;gap:.55rem}.index-group h2{margin:0 0 .2rem;color:var(--text-tertiary);font-size:.72rem;text-transform:uppercase;letter-spacing:.1em}.index-links a{display:flex;justify-content:space-between;padding:1.2rem 1.4rem;border:1px solid var(--stroke);border-radius:.375rem;background:var(--card);color:var(--text);text-decoration:none;font-weight:600;box-shadow:0 .25rem .75rem var(--shadow)}.index-links a:hover{background:var(--hover);border-color:var(--accent)}blockquote{margin-left:0;padding-left:1rem;border-left:.25rem solid var(--tag,var(--accent))}ul{padding-left:1.3rem}img{display:block}:root.theme-dark{--background:#151110;--layer:#201913;--layer-alt:#262019;--card:#221C15;--hover:#3A322B;--stroke:#3E3228;--text:#C9BCA6;--text-secondary:#B8A888;--text-tertiary:#8A7860;--accent:#D2B078;--on-accent:#0F0D0B;--note:#B08A5A;--shadow:#60000000}@media(prefers-color-scheme:dark){:root:not(.theme-light){--background:#151110;--layer:#201913;--layer-alt:#262019;--card:#221C15;--hover:#3A322B;--stroke:#3E3228;--text:#C9BCA6;--text-secondary:#B8A888;--text-tertiary:#8A7860;--accent:#D2B078;--on-accent:#0F0D0B;--note:#B08A5A;--shadow:#60000000}}@media(max-width:850px){aside{position:static;width:auto;border-right:0;border-bottom:1px solid var(--stroke)}.deck{margin-left:0}.slide{min-height:auto;padding:1.2rem}.tag-grid,.note-layout{grid-template-columns:1fr}.reference-column{display:grid;grid-template-columns:repeat(auto-fit,minmax(14rem,1fr))}.paper{padding:1.4rem}}@media print{aside{display:none}.deck{margin:0}.slide{min-height:auto;break-before:page;padding:1cm;background:#EBE6E0;color:#432D19}.app-card,.paper{box-shadow:none;background:#F3F0ED;color:#432D19;border:1px solid #C6AE95}}";

    /// <summary>
    /// All scenes share one paper card, each in its own section with the scene title as an h2, so
    /// markdown headings inside it start at h2 as well.
    /// </summary>
    private static Slide ManuscriptSlide(IReadOnlyList<ReadableWebsiteScene> scenes) => new("Manuscript", "Manuscript", "manuscript", (builder, _, _) =>
    {
        builder.Append("""<header class="section-title"><span class="section-icon">""");
        AppendGlyphSvg(builder, ManuscriptSectionGlyph, null, "currentColor");
        builder.Append("""</span><div><p class="eyebrow">Story</p><h1>Manuscript</h1></div></header><div class="paper">""");
        foreach (var scene in scenes)
        {
            builder.Append("<section class=\"manuscript-scene\"><h2>").Append(Encode(scene.Title)).Append("</h2>");
            RenderMarkdown(builder, scene.Markdown);
            RenderSceneConsequences(builder, scene.Consequences);
            builder.Append("</section>");
        }
        builder.Append("</div>");
    });

    /// <summary>
    /// Single-scene variant used by folder pages. The scene title becomes the h1 under a
    /// "Manuscript" eyebrow, and the body has no per-scene section wrapper.
    /// </summary>
    private static Slide SceneSlide(ReadableWebsiteScene scene) => new(scene.Title, "Manuscript", "manuscript", (builder, _, _) =>
    {
        builder.Append("""<header class="section-title"><span class="section-icon">""");
        AppendGlyphSvg(builder, ManuscriptSectionGlyph, null, "currentColor");
        builder.Append("</span><div><p class=\"eyebrow\">Manuscript</p><h1>")
            .Append(Encode(scene.Title)).Append("</h1></div></header><div class=\"paper\">");
        RenderMarkdown(builder, scene.Markdown);
        RenderSceneConsequences(builder, scene.Consequences);
        builder.Append("</div>");
    });

    /// <summary>
    /// Writes nothing when there are no consequences. The facts row is emitted only when kind or
    /// scale is present, so a consequence with neither starts directly with its subjects or body.
    /// </summary>
    private static void RenderSceneConsequences(HtmlBuilder builder, IReadOnlyList<ReadableWebsiteConsequence> consequences)
    {
        if (consequences.Count == 0) return;
        builder.Append("<div class=\"scene-consequences\"><h3>Consequences</h3>");
        foreach (var consequence in consequences)
        {
            builder.Append("<div class=\"consequence\">");
            if (consequence.KindName is not null || consequence.Scale is not null)
            {
                builder.Append("<div class=\"consequence-facts\">");
                if (consequence.KindName is not null)
                    builder.Append("<span class=\"consequence-chip\"><span>Kind</span><strong>")
                        .Append(Encode(consequence.KindName)).Append("</strong></span>");
                // Scale is formatted with the invariant culture, so the output does not change
                // with the machine's regional settings.
                if (consequence.Scale is { } scale)
                    builder.Append("<span class=\"consequence-chip\"><span>Scale</span><strong>")
                        .Append(Encode(scale.ToString(CultureInfo.InvariantCulture))).Append("</strong></span>");
                builder.Append("</div>");
            }
            // Subject names are joined before encoding: ["A", "B"] becomes "A, B" in a single
            // paragraph.
            if (consequence.SubjectNames.Count > 0)
                builder.Append("<p class=\"consequence-subjects\">")
                    .Append(Encode(string.Join(", ", consequence.SubjectNames))).Append("</p>");
            RenderMarkdown(builder, consequence.Markdown);
            builder.Append("</div>");
        }
        builder.Append("</div>");
    }

    /// <summary>
    /// The tag's type name becomes the sidebar kicker. The asset map and image flag are passed
    /// through to RenderTag.
    /// </summary>
    private static Slide TagSlide(ReadableWebsiteTag tag) => new(tag.Name, tag.TypeName, "tag", (builder, assets, includeImages) =>
    {
        RenderTag(builder, tag, assets, includeImages);
    });

    private static Slide NoteSlide(ReadableWebsiteNote note) => new(note.Title, "Note", NoteSectionGlyph, (builder, assets, includeImages) =>
    {
        RenderNote(builder, note, assets, includeImages);
    });

    /// <summary>
    /// Writes one full HTML page. The asset map is keyed by entry path with ordinal comparison, and
    /// ToDictionary throws if two descriptors share an entry path. The sidebar links and the
    /// articles use the same i + 1 numbering, so the slide at index 0 is linked as "#page-1" and
    /// rendered with id "page-1".
    /// </summary>
    private static void RenderDocument(
        HtmlBuilder builder,
        ReadableExportPackage package,
        string title,
        IReadOnlyList<Slide> slides,
        string? homeHref,
        bool includeImages,
        ReadableWebsiteAppearance appearance,
        string fontFamily)
    {
        var assets = package.AssetDescriptors.ToDictionary(asset => asset.EntryPath, StringComparer.Ordinal);
        AppendStart(builder, title, appearance, fontFamily);
        builder.Append("<aside><div class=\"brand\"><strong>")
            .Append(Encode(title))
            .Append("</strong></div><nav>");
        // Only folder pages pass a home link; the single-page renders pass null.
        if (homeHref is not null)
            builder.Append("<a class=\"home\" href=\"").Append(Encode(homeHref)).Append("\">← Story home</a>");
        for (var i = 0; i < slides.Count; i++)
            builder.Append("<a href=\"#page-").Append(i + 1).Append("\"><span>")
                .Append(Encode(slides[i].Kicker)).Append("</span>")
                .Append(Encode(slides[i].Label)).Append("</a>");

        builder.Append("</nav></aside><main class=\"deck\">");
        for (var i = 0; i < slides.Count; i++)
        {
            var slide = slides[i];
            // The class name is appended without encoding. Every Slide in this file is built with
            // a fixed class: "cover", "manuscript", "tag" or NoteSectionGlyph.
            builder.Append("<article class=\"slide ").Append(slide.ClassName).Append("\" id=\"page-").Append(i + 1).Append("\">");
            slide.Render(builder, assets, includeImages);
            builder.Append("</article>");
        }

        builder.Append("</main></body></html>");
    }

    /// <summary>
    /// Builds the folder's landing page as a string, with no sidebar. GroupBy keeps groups in order
    /// of first appearance and links in insertion order, so the index follows the order
    /// RenderFolderCore emitted pages.
    /// </summary>
    private static string RenderIndex(
        string title,
        IReadOnlyList<(string Group, string Title, string Path)> links,
        ReadableWebsiteAppearance appearance,
        string fontFamily)
    {
        var writer = new StringWriter();
        var builder = new HtmlBuilder(writer);
        AppendStart(builder, title, appearance, fontFamily);
        builder.Append("<main class=\"index-page\"><section class=\"index-cover\"><h1>")
            .Append(Encode(title))
            .Append("</h1><div class=\"index-links\">");
        foreach (var group in links.GroupBy(link => link.Group, StringComparer.Ordinal))
        {
            builder.Append("<section class=\"index-group\"><h2>").Append(Encode(group.Key)).Append("</h2>");
            foreach (var link in group)
                builder.Append("<a href=\"").Append(Encode(EscapeRelativeHref(link.Path))).Append("\">")
                    .Append(Encode(link.Title)).Append("<span>→</span></a>");
            builder.Append("</section>");
        }
        builder.Append("</div></section></main></body></html>");
        return writer.ToString();
    }

    /// <summary>
    /// The tag colour is checked once and set as the --tag custom property on the shell, which the
    /// banner, badge, dot and headings read. The header image is chosen in this order: profile
    /// image, then icon image, then glyph. When both images exist, the icon is also shown as a
    /// corner badge.
    /// </summary>
    private static void RenderTag(
        HtmlBuilder builder,
        ReadableWebsiteTag tag,
        IReadOnlyDictionary<string, ReadableExportAssetDescriptor> assets,
        bool includeImages)
    {
        var color = SafeColor(tag.ColorHex);
        builder.Append("<div class=\"tag-shell\" style=\"--tag:").Append(color).Append("\"><header class=\"tag-banner\">");
        if (tag.ProfileImage is not null)
            AppendImage(builder, tag.ProfileImage, "portrait", assets, includeImages);
        else if (tag.IconImage is not null)
            AppendImage(builder, tag.IconImage, "identity-icon", assets, includeImages);
        else
            AppendIdentityGlyph(builder, tag, color);
        builder.Append("<div class=\"tag-name\"><p>").Append(Encode(tag.TypeName)).Append("</p><h1>")
            .Append(Encode(tag.Name)).Append("</h1>");
        if (tag.IsPovCharacter) builder.Append("<span class=\"badge\">POV character</span>");
        builder.Append("</div>");
        if (tag.ProfileImage is not null && tag.IconImage is not null)
            AppendImage(builder, tag.IconImage, "corner-icon", assets, includeImages);
        builder.Append("</header><div class=\"tag-grid\"><section class=\"app-card article\">");
        // Depth feeds the --depth indentation in the styles. For example, depth 2 indents a
        // section heading by 1rem, and a field heading or body by 2rem. Block kinds not listed in
        // the switch produce no output.
        foreach (var block in tag.ArticleBlocks)
        {
            switch (block.Kind)
            {
                case TagReadArticleBlockKind.SectionHeading:
                    builder.Append("<h2 style=\"--depth:").Append(block.Depth).Append("\">").Append(Encode(block.Text)).Append("</h2>");
                    break;
                case TagReadArticleBlockKind.FieldHeading:
                    builder.Append("<h3 style=\"--depth:").Append(block.Depth).Append("\">").Append(Encode(block.Text)).Append("</h3>");
                    break;
                case TagReadArticleBlockKind.Body:
                    builder.Append("<div class=\"field-body\" style=\"--depth:").Append(block.Depth).Append("\">");
                    // Body blocks are expected to carry Markdown, because RenderMarkdown calls
                    // Replace on it directly.
                    RenderMarkdown(builder, block.Markdown!);
                    foreach (var image in block.Images) AppendImage(builder, image, "gallery-image", assets, includeImages);
                    builder.Append("</div>");
                    break;
                case TagReadArticleBlockKind.Divider:
                    builder.Append("<hr>");
                    break;
                case TagReadArticleBlockKind.Placeholder:
                    builder.Append("<p class=\"empty\">").Append(Encode(block.Text)).Append("</p>");
                    break;
            }
        }
        builder.Append("</section>");
        if (tag.Gallery.Count > 0)
        {
            builder.Append("<section class=\"app-card gallery-card\"><h2>Gallery</h2>");
            foreach (var image in tag.Gallery) AppendImage(builder, image, "gallery-image", assets, includeImages);
            builder.Append("</section>");
        }
        if (tag.LinkGroups.Count > 0)
        {
            builder.Append("<aside class=\"reference-column\">");
            foreach (var group in tag.LinkGroups)
            {
                builder.Append("<section class=\"app-card link-group\"><h2>").Append(Encode(group.Label)).Append("</h2>");
                // Each link's colour goes through SafeColor separately, because it is written into
                // an inline style attribute.
                foreach (var link in group.Entries)
                    builder.Append("<div class=\"tag-link\"><span style=\"background:")
                        .Append(SafeColor(link.ColorHex)).Append("\"></span><div><strong>")
                        .Append(Encode(link.Name)).Append("</strong><small>").Append(Encode(link.TypeName)).Append("</small></div></div>");
                builder.Append("</section>");
            }
            builder.Append("</aside>");
        }
        // Closes tag-grid and then tag-shell.
        builder.Append("</div></div>");
    }

    /// <summary>
    /// The folder path appears as an eyebrow only when it is not blank. The image column is written
    /// only when the note has images, so notes without images keep just the paper section inside
    /// the layout grid.
    /// </summary>
    private static void RenderNote(
        HtmlBuilder builder,
        ReadableWebsiteNote note,
        IReadOnlyDictionary<string, ReadableExportAssetDescriptor> assets,
        bool includeImages)
    {
        builder.Append("""<header class="section-title"><span class="section-icon note-icon">""");
        AppendGlyphSvg(builder, NoteSectionGlyph, null, "currentColor");
        builder.Append("</span><div>");
        if (!string.IsNullOrWhiteSpace(note.FolderPath)) builder.Append("<p class=\"eyebrow\">").Append(Encode(note.FolderPath)).Append("</p>");
        builder.Append("<h1>").Append(Encode(note.Title)).Append("</h1></div></header>" +
            "<div class=\"note-layout\"><section class=\"paper note-paper\">");
        RenderMarkdown(builder, note.Markdown);
        builder.Append("</section>");
        if (note.Images.Count > 0)
        {
            builder.Append("<aside class=\"note-gallery\">");
            foreach (var image in note.Images) AppendImage(builder, image, "note-image", assets, includeImages);
            builder.Append("</aside>");
        }
        builder.Append("</div>");
    }

    /// <summary>
    /// Writes nothing when images are turned off or when the entry path has no matching asset
    /// descriptor, so missing assets leave no broken img tag. Bytes are inlined as a data URI, the
    /// only image source the page's Content-Security-Policy allows. Every caller passes a literal
    /// class name.
    /// </summary>
    private static void AppendImage(
        HtmlBuilder builder,
        ReadableWebsiteImage image,
        string className,
        IReadOnlyDictionary<string, ReadableExportAssetDescriptor> assets,
        bool includeImages)
    {
        if (!includeImages || !assets.TryGetValue(image.EntryPath, out var asset)) return;
        var base64 = Convert.ToBase64String(asset.ReadVerifiedBytes());
        builder.Append("<img class=\"").Append(className).Append("\" alt=\"")
            .Append(Encode(image.AlternateText))
            .Append("\" src=\"data:").Append(MimeType(image.EntryPath)).Append(";base64,").Append(base64).Append("\">");
    }

    /// <summary>
    /// Line-based Markdown subset. Each non-blank line becomes its own block, so two consecutive
    /// text lines become two paragraphs. A list stays open across consecutive list lines and is
    /// closed by a blank line, a heading, any other block, or the end of the text.
    /// </summary>
    private static void RenderMarkdown(HtmlBuilder builder, string markdown)
    {
        var inList = false;
        foreach (var raw in markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                if (inList) { builder.Append("</ul>"); inList = false; }
                continue;
            }
            var heading = HeadingLine().Match(line);
            if (heading.Success)
            {
                if (inList) { builder.Append("</ul>"); inList = false; }
                // Markdown headings are shifted down one level and capped at 4, keeping them below
                // the slide's h1: "# A" becomes h2, "### A" becomes h4, and "###### A" also
                // becomes h4.
                var level = Math.Min(heading.Groups[1].Value.Length + 1, 4);
                builder.Append("<h").Append(level).Append('>').Append(RenderInline(heading.Groups[2].Value)).Append("</h").Append(level).Append('>');
                continue;
            }
            // Checked after headings, so "# - x" is a heading. Bulleted and numbered lines both go
            // into a ul, and indentation is dropped, so nested lists come out flat.
            var list = ListLine().Match(line);
            if (list.Success)
            {
                if (!inList) { builder.Append("<ul>"); inList = true; }
                builder.Append("<li>").Append(RenderInline(list.Groups[1].Value)).Append("</li>");
                continue;
            }
            if (inList) { builder.Append("</ul>"); inList = false; }
            // A bare "#" fails HeadingLine, which needs whitespace and text, so it lands here as a
            // rule. "---" is not a list line, because ListLine needs a space after the dash. Only
            // "> " with a space makes a blockquote, one line at a time.
            if (line == "---" || line == "#") builder.Append("<hr>");
            else if (line.StartsWith("> ", StringComparison.Ordinal)) builder.Append("<blockquote>").Append(RenderInline(line[2..])).Append("</blockquote>");
            else builder.Append("<p>").Append(RenderInline(line)).Append("</p>");
        }
        if (inList) builder.Append("</ul>");
    }

    /// <summary>
    /// Encodes first so no raw markup passes through, then turns only the encoded &lt;u&gt; and
    /// &lt;/u&gt; back into tags. Bold runs before italic so paired stars are consumed first:
    /// "**b** and *i*" becomes "&lt;strong&gt;b&lt;/strong&gt; and &lt;em&gt;i&lt;/em&gt;".
    /// HtmlEncode leaves * and ~ untouched, so the patterns still match after encoding.
    /// </summary>
    private static string RenderInline(string markdown)
    {
        var html = Encode(markdown)
            .Replace("&lt;u&gt;", "<u>", StringComparison.Ordinal)
            .Replace("&lt;/u&gt;", "</u>", StringComparison.Ordinal);
        html = Bold().Replace(html, "<strong>$1</strong>");
        html = Strikethrough().Replace(html, "<s>$1</s>");
        return Italic().Replace(html, "<em>$1</em>");
    }

    /// <summary>
    /// Counts names after sanitising and compares them case-insensitively, so titles that differ
    /// only in case get distinct files. For titles "Intro", "Intro" and "intro", the results are
    /// "Intro.html", "Intro (2).html" and "intro (3).html". Blank titles become "Untitled".
    /// </summary>
    private static IReadOnlyList<string> UniqueFileNames(IEnumerable<string> titles)
    {
        var used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var title in titles)
        {
            var baseName = ReadableExportNaming.SanitizeSegment(string.IsNullOrWhiteSpace(title) ? "Untitled" : title, 90);
            used.TryGetValue(baseName, out var count);
            used[baseName] = ++count;
            names.Add(count == 1 ? baseName + ".html" : $"{baseName} ({count}).html");
        }
        return names;
    }

    /// <summary>
    /// Splitting on '/' before escaping keeps folder separators, which Uri.EscapeDataString would
    /// otherwise encode as %2F.
    /// </summary>
    private static string EscapeRelativeHref(string relativePath)
        => string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// Falls back to a dot in the tag colour when the glyph name or weight cannot be resolved.
    /// </summary>
    private static void AppendIdentityGlyph(HtmlBuilder builder, ReadableWebsiteTag tag, string color)
    {
        builder.Append("<span class=\"glyph-icon\">");
        if (!AppendGlyphSvg(builder, tag.IconGlyph, tag.IconWeight, color))
            builder.Append("<span class=\"identity-dot\"></span>");
        builder.Append("</span>");
    }

    /// <summary>
    /// Returns false and writes nothing when Resolve finds no glyph. The section headers pass
    /// "currentColor" so the icon follows the text colour, while tag glyphs pass the colour already
    /// checked by SafeColor.
    /// </summary>
    private static bool AppendGlyphSvg(HtmlBuilder builder, string? glyphName, string? weightName, string fill)
    {
        var glyph = ReadableExportGlyphSvg.Resolve(glyphName, weightName);
        if (glyph is null) return false;
        builder.Append("<svg viewBox=\"").Append(glyph.ViewBox)
            .Append("\"><path fill=\"").Append(fill).Append("\" d=\"")
            .Append(glyph.PathData).Append("\"/></svg>");
        return true;
    }

    /// <summary>
    /// Accepts only "#RRGGBB" or "#RRGGBBAA". Anything else, such as "#abc" or "red", is replaced
    /// by a fixed fallback, because the result is written unencoded into style attributes.
    /// </summary>
    private static string SafeColor(string value)
        => ColorHex().IsMatch(value) ? value : "#5B7FA3";

    /// <summary>
    /// Null becomes an empty string, so optional fields render as nothing instead of throwing.
    /// </summary>
    private static string Encode(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// The extension is compared case-insensitively, so "Cover.JPG" gives image/jpeg. Unknown
    /// extensions fall back to application/octet-stream.
    /// </summary>
    private static string MimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".svg" => "image/svg+xml",
        ".avif" => "image/avif",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Writes everything from the doctype to the opening body tag, and is shared by slide pages and
    /// the index. The Content-Security-Policy meta tag allows only data: images and inline styles,
    /// which is why the CSS is embedded and images are base64. The font name is first escaped as a
    /// CSS string and then HTML-encoded for the attribute.
    /// </summary>
    private static void AppendStart(
        HtmlBuilder builder,
        string title,
        ReadableWebsiteAppearance appearance,
        string fontFamily)
    {
        builder.Append("<!doctype html><html lang=\"en\"").Append(AppearanceClass(appearance))
            .Append(" style=\"--export-font:'").Append(Encode(CssFontFamily(fontFamily))).Append("'\"><head>")
            .Append("<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
            .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'\">")
            .Append("<title>").Append(Encode(title)).Append("</title><style>")
            .Append(Styles)
            .Append("</style></head><body>");
    }

    /// <summary>
    /// System adds no class, leaving the prefers-color-scheme media query in the styles to choose
    /// the palette. The leading space lets the result sit directly after the lang attribute.
    /// </summary>
    private static string AppearanceClass(ReadableWebsiteAppearance appearance) => appearance switch
    {
        ReadableWebsiteAppearance.Light => " class=\"theme-light\"",
        ReadableWebsiteAppearance.Dark => " class=\"theme-dark\"",
        _ => string.Empty
    };

    /// <summary>
    /// Throws ArgumentException for a null or whitespace font name, so a blank FontFamily fails the
    /// whole page render. Example: A\B becomes A\\B, and O'F becomes O\'F.
    /// </summary>
    private static string CssFontFamily(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Keep inherited style attributes parseable even for valid CSS names
        // containing quotation marks or control characters.
        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// A heading needs one to six hashes followed by whitespace and text, so a line of seven hashes
    /// and text is rendered as a paragraph.
    /// </summary>
    [GeneratedRegex("^(#{1,6})\\s+(.+)$", RegexOptions.CultureInvariant)] private static partial Regex HeadingLine();
    /// <summary>
    /// Matches optional indentation followed by "-", "*" or "+" and a space, or by digits, a dot
    /// and a space; only the item text is captured.
    /// </summary>
    [GeneratedRegex("^\\s*(?:[-*+] |\\d+[.] )(.+)$", RegexOptions.CultureInvariant)] private static partial Regex ListLine();
    [GeneratedRegex("[*][*](.+?)[*][*]", RegexOptions.CultureInvariant)] private static partial Regex Bold();
    [GeneratedRegex("~~(.+?)~~", RegexOptions.CultureInvariant)] private static partial Regex Strikethrough();
    /// <summary>
    /// The lookarounds stop single-star matching next to another star, so leftover "**" pairs are
    /// not read as italic.
    /// </summary>
    [GeneratedRegex("(?<![*])[*](.+?)[*](?![*])", RegexOptions.CultureInvariant)] private static partial Regex Italic();
    [GeneratedRegex("^#[0-9a-fA-F]{6}(?:[0-9a-fA-F]{2})?$", RegexOptions.CultureInvariant)] private static partial Regex ColorHex();

    /// <summary>
    /// Render receives the builder, the asset map and the image flag. Only tag and note slides use
    /// the last two.
    /// </summary>
    private sealed record Slide(string Label, string Kicker, string ClassName, Action<HtmlBuilder, IReadOnlyDictionary<string, ReadableExportAssetDescriptor>, bool> Render);
}
