/*
 * Holds the whole guided tour as one static, read-only list of chapters, each with an id, title,
 * summary and an ordered list of steps. Every step carries its own id, a title, three blocks of
 * tour text, and a sectionId and controlId pair naming where in the app the step applies. The list
 * is built once, when the type is first used, and is never changed afterwards. The four import
 * steps take part of their text from ManuscriptImportRules, so changing those rule lists changes
 * the tour wording as well. FindStep turns a step id back into the chapter and step positions in
 * this list.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Guidance;

/// <summary>Guided-tour content that must stay connected to supported application behaviour.</summary>
public static class ProductGuideContent
{
    /// <summary>The current supported guided tour.</summary>
    public static IReadOnlyList<GuidedTourChapter> Chapters { get; } = ImmutableArray.Create(
        new GuidedTourChapter(
            id: "getting-started",
            title: "Getting started",
            summary: "Set up a project and learn the main ways to move around.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "project-starters",
                    title: "Start a new project",
                    whatItDoes: "New Project offers Blank, Novel, Screenplay, and RPG starters. You can also begin by importing a Word, Markdown, or Scrivener manuscript.",
                    internals: "A starter provides editable folders, scenes, and useful Library types. It does not lock the project to a template or create a different file format.",
                    trySection: "Open File > New Project and review the choices. Cancel the window if you want to keep working in the current project.",
                    sectionId: "library",
                    controlId: "project-starters"),
                new GuidedTourStep(
                    id: "section-navigation",
                    title: "Choose the sections you use",
                    whatItDoes: "The main navigation opens Workspace, Corkboard, Map, Library, Analytics, Goals, and Beta Reading. Settings > Sections can hide or reorder them.",
                    internals: "Hiding a section only removes its navigation button. Its project data remains in place and returns when the section is shown again.",
                    trySection: "Open Settings > Sections and arrange the navigation for the way you work.",
                    sectionId: "settings",
                    controlId: "settings-page"),
                new GuidedTourStep(
                    id: "quick-open",
                    title: "Find anything with Quick Open",
                    whatItDoes: "Press Ctrl+P to search scenes, plans, background notes, tags, traits, comments, scene notes, assets, and navigation commands.",
                    internals: "Use the filter buttons to narrow the result kinds. A result opens the owning scene, note, tag, asset, or section.",
                    trySection: "Open Quick Open, turn on only Scenes, and search for part of a scene title.",
                    sectionId: "library",
                    controlId: "quick-open"),
                new GuidedTourStep(
                    id: "return-to-guide",
                    title: "Return to the guide",
                    whatItDoes: "The question-mark button opens the topic list from anywhere in the app.",
                    internals: "You can open one topic without restarting the full tour. Closing the guide keeps your place.",
                    trySection: "Open the topic list and choose the section you want help with next.",
                    sectionId: "settings",
                    controlId: "settings-guide"))),
        new GuidedTourChapter(
            id: "library",
            title: "Library",
            summary: "Organize scenes, people, places, research, and story facts.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "library-structure",
                    title: "Understand the Library",
                    whatItDoes: "Library contains Scenes, Tags, Background Notes, Metrics, Markers, Outcomes, and the Recycle Bin.",
                    internals: "The category rail and tree keep project material in one place. Back and Forward return to records you opened earlier.",
                    trySection: "Open two Library records, then use Back and Forward to move between them.",
                    sectionId: "library",
                    controlId: "library-categories"),
                new GuidedTourStep(
                    id: "tags",
                    title: "Create records for story entities",
                    whatItDoes: "Use Tags for characters, places, objects, factions, threads, and other recurring parts of the story.",
                    internals: "A Tag page keeps notes, links, appearances, traits, changes, and images together. Double-click an image to view it at full size.",
                    trySection: "Open a Tag and follow one of its links or appearances.",
                    sectionId: "library",
                    controlId: "library-tags"),
                new GuidedTourStep(
                    id: "library-trait-relationships",
                    title: "Record relationships in traits",
                    whatItDoes: "When a trait value mentions another Tag, Elvoro records a typed relationship as well as the text. Trait keys can be arranged in folders such as Family, Friends, or Enemies.",
                    internals: "The mentioned Tag lists incoming relationships under Referenced In, grouped by the trait key that created them.",
                    trySection: "Mention a Tag in a trait value, then open the mentioned Tag and find the incoming reference.",
                    sectionId: "library",
                    controlId: "library-trait-relationships"),
                new GuidedTourStep(
                    id: "library-trait-filters",
                    title: "Filter Tags by relationship",
                    whatItDoes: "The Tags filter bar can find records connected through a trait key or a whole trait folder. Add several rows when every condition must match.",
                    internals: "You can narrow a relationship to one target Tag, sort by connectedness, and save useful combinations as presets.",
                    trySection: "Build a two-row relationship filter and save it as a preset.",
                    sectionId: "library",
                    controlId: "library-trait-filters"),
                new GuidedTourStep(
                    id: "library-quick-open-relationships",
                    title: "Search relationships from Quick Open",
                    whatItDoes: "In Quick Open, use key:target syntax such as spouse:daisy. A bare key: finds every Tag with that relationship, and a folder name includes its nested keys.",
                    internals: "Each result states which relationship matched, so similarly named records remain distinguishable.",
                    trySection: "Type a trait key, a colon, and part of a Tag name in Quick Open.",
                    sectionId: "library",
                    controlId: "quick-open-relationships"),
                new GuidedTourStep(
                    id: "metrics",
                    title: "Add Metrics and Markers",
                    whatItDoes: "A Metric gives each Scene a score for something that changes, such as tension, hope, or risk. A Marker identifies an exact story event.",
                    internals: "Analytics plots Metric values as curves and Markers as points. A Scene without a score remains blank rather than being treated as zero.",
                    trySection: "Create a Metric, score two Scenes, and add a Marker to one of them.",
                    sectionId: "library",
                    controlId: "library-metrics"),
                new GuidedTourStep(
                    id: "library-consequences",
                    title: "Record lasting consequences",
                    whatItDoes: "Use a Scene's Consequences section for changes that remain true after the scene, separate from its planning beats.",
                    internals: "Choose a named Outcome, its required subject or subjects, and an optional scale. Analytics > Path collects consequences along each route and can warn about conflicting later appearances.",
                    trySection: "Add an Outcome to a Scene, then find it in Analytics > Path.",
                    sectionId: "library",
                    controlId: "library-consequences"),
                new GuidedTourStep(
                    id: "library-beat-suggest",
                    title: "Attach suggested Tags to beats",
                    whatItDoes: "When a beat title or description includes a known character or place name, Elvoro offers matching Tags below the beat.",
                    internals: "Select a suggestion to attach it, or dismiss a match that refers to something else.",
                    trySection: "Mention a known character in a beat description and attach the suggested Tag.",
                    sectionId: "library",
                    controlId: "library-beat-suggest"),
                new GuidedTourStep(
                    id: "library-timeline-picker",
                    title: "Limit the Library to one route",
                    whatItDoes: "Choose a Timeline above the Library tree to show only the Scenes on that route. Tags, folders, and Background Notes remain available.",
                    internals: "Show all scenes restores the complete project. The writer's Scene switcher follows the same selected route.",
                    trySection: "Choose a Timeline and check the Scene list before returning to Show all scenes.",
                    sectionId: "library",
                    controlId: "library-timeline-picker"),
                new GuidedTourStep(
                    id: "library-breadcrumbs",
                    title: "Nest locations",
                    whatItDoes: "On Map, placing one location inside another can set its Part Of relationship, such as a shop inside a town.",
                    internals: "The Location pill on a Tag page shows the containment trail. You can open an ancestor from that trail, and Elvoro refuses circular containment.",
                    trySection: "Nest one location inside another, then open its Tag page and follow the Location trail.",
                    sectionId: "library",
                    controlId: "library-breadcrumbs"))),
        new GuidedTourChapter(
            id: "importing",
            title: "Importing",
            summary: "Bring an existing manuscript into a new project or into Background Notes.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "library-import",
                    title: "Choose an import destination",
                    whatItDoes: "File > Import reads Word, Markdown, and Scrivener sources. Import as Scenes replaces the open project's Workspace; Import as Notes adds Background Notes without replacing the project.",
                    internals: "Import is all or nothing. If Elvoro cannot read the complete source, it leaves the project unchanged and reports the problem.",
                    trySection: "Try Import as Notes with a small document and review the notes it creates.",
                    sectionId: "library",
                    controlId: "library-import"),
                new GuidedTourStep(
                    id: "library-import-word",
                    title: "Import a Word document",
                    whatItDoes: string.Join(" ", ManuscriptImportRules.WordRules.Take(3)),
                    internals: $"{string.Join(" ", ManuscriptImportRules.WordRules.Skip(3))} {ManuscriptImportRules.Destination}",
                    trySection: "Review the What comes across note beside Import Word before choosing a file.",
                    sectionId: "library",
                    controlId: "library-import"),
                new GuidedTourStep(
                    id: "library-import-markdown",
                    title: "Import a Markdown document",
                    whatItDoes: string.Join(" ", ManuscriptImportRules.MarkdownRules.Take(4)),
                    internals: $"{string.Join(" ", ManuscriptImportRules.MarkdownRules.Skip(4))} {ManuscriptImportRules.Destination}",
                    trySection: "Review the What comes across note beside Import Markdown before choosing a file.",
                    sectionId: "library",
                    controlId: "library-import"),
                new GuidedTourStep(
                    id: "library-import-scrivener",
                    title: "Import a Scrivener project",
                    whatItDoes: string.Join(" ", ManuscriptImportRules.ScrivenerRules.Take(3)),
                    internals: $"{string.Join(" ", ManuscriptImportRules.ScrivenerRules.Skip(3))} {ManuscriptImportRules.Destination}",
                    trySection: "Review the What comes across note beside Import Scrivener before choosing a project.",
                    sectionId: "library",
                    controlId: "library-import"))),
        new GuidedTourChapter(
            id: "workspace",
            title: "Workspace",
            summary: "Arrange the story in time and show how its routes connect.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "workspace-canvas",
                    title: "Read the timeline",
                    whatItDoes: "Workspace places Scenes in story order. Focuses divide the story into meaningful stretches, and lanes separate action that happens in parallel.",
                    internals: "Pan to inspect a group of scenes or zoom out to see the larger structure. Selecting a Scene opens a quick view beside the canvas.",
                    trySection: "Select a Scene, inspect its quick view, then open its full Library record.",
                    sectionId: "workspace",
                    controlId: "workspace-stage"),
                new GuidedTourStep(
                    id: "focuses-and-lanes",
                    title: "Use Focuses, lanes, and choices",
                    whatItDoes: "A Focus can represent a plotline, point of view, sequence, or other story thread. Choice Focuses contain routes that cannot all happen in one Timeline.",
                    internals: "Connectors show how Focuses split and rejoin. Map and Analytics use those same routes when a Timeline is selected.",
                    trySection: "Trace one route through a split and find where it rejoins the larger story.",
                    sectionId: "workspace",
                    controlId: "workspace-stage"),
                new GuidedTourStep(
                    id: "workspace-details",
                    title: "Place alternate and background material",
                    whatItDoes: "Scenes occupy the main story timeline. Potentials hold alternate versions beside an active Scene, while Background has its own area for events outside the main route.",
                    internals: "Connections and timestamps explain where items sit in relation to one another. Open a card when you need its Library detail.",
                    trySection: "Add or inspect one Potential, then visit the separate Background area.",
                    sectionId: "workspace",
                    controlId: "workspace-stage"),
                new GuidedTourStep(
                    id: "workspace-search",
                    title: "Search the Workspace",
                    whatItDoes: "The Workspace search box shows matching Scenes, Connectors, Focuses, and Timestamps while you type. Use the icon picker to limit the result type.",
                    internals: "Scene matching uses titles. Choosing a result selects it and moves the canvas to the relevant area; the results list scrolls when there are many matches.",
                    trySection: "Filter to Scenes, type part of a title, and choose a result.",
                    sectionId: "workspace",
                    controlId: "workspace-stage"),
                new GuidedTourStep(
                    id: "workspace-peek-windows",
                    title: "Use quick views and separate windows",
                    whatItDoes: "Selecting a Workspace card or linked Tag opens a quick view beside the canvas. Analytics graph nodes use the same kind of view.",
                    internals: "Drag the quick view by its header to open a full editor in a separate window. That window has its own Undo history, and closing it leaves the docked view available.",
                    trySection: "Open a Tag from Workspace and drag its quick view into a window.",
                    sectionId: "workspace",
                    controlId: "workspace-stage"),
                new GuidedTourStep(
                    id: "workspace-consequences",
                    title: "Add a consequence to a choice",
                    whatItDoes: "A Choice connector can carry consequences that apply only when that branch is taken.",
                    internals: "Double-click a connector, or select it and press F2, then add Outcomes in the connector card. One branch can contain several consequences.",
                    trySection: "Add an Outcome to one branch and compare it with the other route in Analytics > Path.",
                    sectionId: "workspace",
                    controlId: "workspace-consequences"))),
        new GuidedTourChapter(
            id: "corkboard",
            title: "Corkboard",
            summary: "Collect and arrange ideas on a free-form canvas.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "corkboard-overview",
                    title: "Add cards, images, frames, and labels",
                    whatItDoes: "Corkboard is an infinite canvas for text cards and images. Frames sit behind the board, while free-standing labels sit above cards and connections.",
                    internals: "Frames are visual guides, not folders. Moving or deleting a frame does not automatically move or delete the items inside it.",
                    trySection: "Add a card and a label, then place both over a frame.",
                    sectionId: "corkboard",
                    controlId: "corkboard-stage"),
                new GuidedTourStep(
                    id: "corkboard-connect",
                    title: "Connect and arrange ideas",
                    whatItDoes: "Use Connect to draw a relationship between cards. Multi-select items to move them together, and use the right-click Arrange menu for alignment, distribution, or centering in a frame.",
                    internals: "Alignment needs at least two selected items, and distribution needs at least three. These edits can be undone from Corkboard.",
                    trySection: "Connect two cards, then align them from the Arrange menu.",
                    sectionId: "corkboard",
                    controlId: "corkboard-stage"),
                new GuidedTourStep(
                    id: "corkboard-search",
                    title: "Search the Corkboard",
                    whatItDoes: "The Corkboard search box shows matching cards and image labels while you type. The icon picker limits results to cards or images.",
                    internals: "Choosing a result selects it and centers the canvas on it. Enter and Find continue through matching items and wrap at the end.",
                    trySection: "Filter to Cards, type part of a card's text, and choose the result.",
                    sectionId: "corkboard",
                    controlId: "corkboard-stage"))),
        new GuidedTourChapter(
            id: "writing",
            title: "Writing and reading",
            summary: "Move between planning, drafting, comments, and a clean reading view.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "scenes-and-beats",
                    title: "Plan a Scene",
                    whatItDoes: "A Scene keeps its summary, beats, notes, facts, Metrics, Markers, consequences, and manuscript together.",
                    internals: "The Plan view is for structure and the Write view is for prose. Links in either view connect back to the same Library records.",
                    trySection: "Open a Scene, add or inspect a beat, then switch to its manuscript.",
                    sectionId: "library",
                    controlId: "library-reader"),
                new GuidedTourStep(
                    id: "library-writer",
                    title: "Keep reference panels beside the draft",
                    whatItDoes: "Beats, Comments, and Notes can remain beside the prose while you write. Drag a companion panel by its header to put it in a separate resizable window.",
                    internals: "Fullscreen keeps the writing tools available. Focus Mode temporarily hides the side panels and toolbar without changing their selected tabs.",
                    trySection: "Open a Scene writer, switch a companion panel, and try Focus Mode.",
                    sectionId: "library",
                    controlId: "library-reader"),
                new GuidedTourStep(
                    id: "library-formatting",
                    title: "Format and proof the manuscript",
                    whatItDoes: "Select text to use bold, italic, headings, lists, alignment, and other formatting without writing Markdown.",
                    internals: "Possible spelling errors receive a red underline and a right-click suggestion menu. Formatted text pasted from Word or a browser keeps supported styles.",
                    trySection: "Create a heading and list, then right-click a marked spelling suggestion.",
                    sectionId: "library",
                    controlId: "library-reader"),
                new GuidedTourStep(
                    id: "read-mode",
                    title: "Read without editing chrome",
                    whatItDoes: "Read presents one Scene at a time with Previous, Next, and Scene controls. In the web viewer, Full script joins the available Scenes into one continuous reading surface.",
                    internals: "Page width, type size, spacing, dim, theme, and atmosphere can be adjusted for reading. Desktop opens the equivalent Read view from a Scene in Library.",
                    trySection: "Open a Scene's Read view and adjust the page for comfortable reading.",
                    sectionId: "read",
                    controlId: "read-controls"),
                new GuidedTourStep(
                    id: "draft-links",
                    title: "Move from prose back to planning",
                    whatItDoes: "Inline links can open the people, places, threads, and objects mentioned in the manuscript. The Scene's plan remains available when you need its beats or story facts.",
                    internals: "Turn inline links off when you want an uninterrupted page. Your project data and links are unchanged.",
                    trySection: "Follow one inline link, use Back to return, and open the Scene plan.",
                    sectionId: "read",
                    controlId: "read-surface"))),
        new GuidedTourChapter(
            id: "map",
            title: "Map",
            summary: "Place locations and follow movement through story time.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "map-world",
                    title: "Set up a map",
                    whatItDoes: "Create a map with or without a background image and place each location on it. A location can appear on more than one map.",
                    internals: "Choose a Timeline to limit the displayed scenes to one route. Right-click a shared location to move between maps that contain it.",
                    trySection: "Choose a map and Timeline, then open one location marker.",
                    sectionId: "map",
                    controlId: "map-choices"),
                new GuidedTourStep(
                    id: "map-time",
                    title: "Step through movement",
                    whatItDoes: "The step controls move through Scenes and beats that place subjects at locations. Play animates the travel between those points.",
                    internals: "A branching project follows the selected Timeline. Pause on a step to open the Scene behind that moment.",
                    trySection: "Play the route, pause at a change of location, and open its Scene.",
                    sectionId: "map",
                    controlId: "map-story"),
                new GuidedTourStep(
                    id: "map-subjects",
                    title: "Track a person or object",
                    whatItDoes: "Filter subjects by Tag type or choose one from the grouped Track picker. Selecting Track starts following that subject immediately.",
                    internals: "Subjects without a point on the active map appear under Elsewhere. Subjects that have died or left appear under Off the map.",
                    trySection: "Track one subject and step forward through its route.",
                    sectionId: "map",
                    controlId: "map-controls"),
                new GuidedTourStep(
                    id: "map-editing",
                    title: "Edit locations and regions",
                    whatItDoes: "Drag a location marker to move it, and press Esc during the drag to restore its previous position.",
                    internals: "Right-click a location to choose Point, Circle, Square, or Draw polygon. Circles and squares have a size handle; polygons expose draggable vertices, and double-click finishes a new polygon.",
                    trySection: "Move a marker, cancel one drag with Esc, then draw or reshape a region.",
                    sectionId: "map",
                    controlId: "map-editing"),
                new GuidedTourStep(
                    id: "map-presence",
                    title: "Read current and carried positions",
                    whatItDoes: "A full-colour subject was placed at the current step. A greyscale subject is carrying forward from an earlier step.",
                    internals: "The Legend identifies locations, regions, characters, objects, current subjects, and carried subjects.",
                    trySection: "Step forward until a subject changes from current to carried.",
                    sectionId: "map",
                    controlId: "map-legend"))),
        new GuidedTourChapter(
            id: "goals",
            title: "Goals",
            summary: "Track daily writing without leaving the project.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "goals-daily",
                    title: "Set word and writing-time goals",
                    whatItDoes: "Goals can track a daily word target, a daily active-writing-time target, or both.",
                    internals: "Today's progress, streaks, and the two week charts update from work recorded in the project. Use the date controls to review an earlier seven-day period.",
                    trySection: "Set one daily target and review the current week chart.",
                    sectionId: "goals",
                    controlId: "goals-page"))),
        new GuidedTourChapter(
            id: "analytics",
            title: "Analytics",
            summary: "Use project structure and manuscript data to find specific revision work.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "analytics-overview",
                    title: "Start with a revision question",
                    whatItDoes: "Analytics reads the scenes, links, measurements, routes, consequences, and manuscript already in the project.",
                    internals: "Charts and findings are starting points. Open a point, cell, bar, or node to inspect the Scene that produced it before deciding what to change.",
                    trySection: "Choose one visible pattern and open the Scene behind it.",
                    sectionId: "analytics",
                    controlId: "analytics-overview"),
                new GuidedTourStep(
                    id: "analytics-links",
                    title: "Compare connection graphs",
                    whatItDoes: "Scene Tags connects entities that appear together. Relationship Tags uses authored relationships, and Library Links follows direct links between Tag pages.",
                    internals: "Filter by kind, compare graph modes, adjust the evidence threshold, or open a node for its Tag page.",
                    trySection: "Compare Scene Tags with Relationship Tags for the same character.",
                    sectionId: "analytics",
                    controlId: "analytics-links"),
                new GuidedTourStep(
                    id: "analytics-trait-lens",
                    title: "Limit a graph by relationship",
                    whatItDoes: "In Tag Links mode, the Trait keys picker can limit the graph to Tags connected through selected keys or folders.",
                    internals: "Selecting a folder includes its nested keys. Leave every key unchecked to restore the full graph.",
                    trySection: "Select one trait folder and compare the filtered graph with the full graph.",
                    sectionId: "analytics",
                    controlId: "analytics-trait-lens"),
                new GuidedTourStep(
                    id: "analytics-metrics",
                    title: "Inspect arcs",
                    whatItDoes: "Metrics plot Scene scores. Fortune shows changes for one Tag, and Relationships shows how one Tag feels about another.",
                    internals: "Compare routes, filter subjects, display Markers, and open any point. Relationship direction matters, so A to B can differ from B to A.",
                    trySection: "Open the Scene behind a spike, plateau, reversal, or long gap.",
                    sectionId: "analytics",
                    controlId: "analytics-metrics"),
                new GuidedTourStep(
                    id: "analytics-fortunes",
                    title: "Follow one character's fortune",
                    whatItDoes: "Fortune follows one Tag's authored changes through the ordered Scenes, making rises, falls, reversals, and long quiet stretches easier to see.",
                    internals: "Choose a Tag and a route when the project has them. Markers can remain visible as story landmarks, and a point opens its Scene.",
                    trySection: "Choose a character and inspect one change in their arc.",
                    sectionId: "analytics",
                    controlId: "analytics-fortunes"),
                new GuidedTourStep(
                    id: "analytics-relationships",
                    title: "Compare a relationship",
                    whatItDoes: "Relationships plots the authored feeling or relationship value from one Tag toward another across the story.",
                    internals: "The direction is meaningful. Reversing the two Tags can produce a different series, and a point opens the Scene where the value was recorded.",
                    trySection: "Choose two Tags in both directions and compare their lines.",
                    sectionId: "analytics",
                    controlId: "analytics-relationships"),
                new GuidedTourStep(
                    id: "analytics-threads",
                    title: "Review setups and payoffs",
                    whatItDoes: "Threads gives each selected thread a lane and places plants, reveals, misdirects, payoffs, and ordinary appearances in story order.",
                    internals: "Warnings identify open plants, while dormant stretches show where a thread has been absent for a long span.",
                    trySection: "Select several threads and inspect one open plant or dormant stretch.",
                    sectionId: "analytics",
                    controlId: "analytics-threads"),
                new GuidedTourStep(
                    id: "analytics-presence-heatmap",
                    title: "See where Tags appear",
                    whatItDoes: "Presence Heatmap places Tags on rows and Scenes on columns. Each cell shows whether the Tag is present in that Scene, so absence stretches are visible beside the scenes that contain the Tag.",
                    internals: "Use the scope and sorting controls to change which Tag types and scene measures are shown. Click a cell or row to open its source.",
                    trySection: "Filter to one Tag type and follow one row from an early appearance through a later gap.",
                    sectionId: "analytics",
                    controlId: "analytics-presence-heatmap"),
                new GuidedTourStep(
                    id: "analytics-presence-bars",
                    title: "Rank Tag frequency",
                    whatItDoes: "Presence Bars reduces each Tag to a total, making it useful for finding the most frequent or least frequent entities before returning to the scene-by-scene heatmap.",
                    internals: "Sort by Scenes or Beats, change the Tag scope, and open a bar to inspect the Tag's record.",
                    trySection: "Sort by scene count and open one unusually frequent or infrequent Tag.",
                    sectionId: "analytics",
                    controlId: "analytics-presence-bars"),
                new GuidedTourStep(
                    id: "analytics-timeline-routes",
                    title: "Follow one complete route",
                    whatItDoes: "A Timeline is one complete path through the project's Choice forks. Selecting another Timeline loads the Scenes, connections, and Outcomes on that route.",
                    internals: "The route summary lists each fork and the branch selected there, using the same labels shown in Workspace.",
                    trySection: "Switch Timelines and compare their selected branches.",
                    sectionId: "analytics",
                    controlId: "analytics-timelines"),
                new GuidedTourStep(
                    id: "analytics-path-tags",
                    title: "Compare ending fortunes",
                    whatItDoes: "Path Results compares the final Fortune values for the selected routes. It helps you see where each Tag ends and how the routes differ.",
                    internals: "Choose a Tag type and one or more route columns. The matrix opens the Scenes that contributed to a result when a source is available.",
                    trySection: "Compare two routes and find a Tag whose ending fortune changes.",
                    sectionId: "analytics",
                    controlId: "analytics-path-tags"),
                new GuidedTourStep(
                    id: "analytics-path-relationships",
                    title: "Compare ending relationships",
                    whatItDoes: "Path Results can compare the final authored relationship values between routes, using the same route scope as the other result views.",
                    internals: "Use the Relationships result tab when the question is about how a connection ends rather than how one Tag ends.",
                    trySection: "Compare one relationship across two routes.",
                    sectionId: "analytics",
                    controlId: "analytics-path-relationships"),
                new GuidedTourStep(
                    id: "analytics-path-outcomes",
                    title: "Review route consequences",
                    whatItDoes: "Path Results lists the consequences accumulated on each route. It is useful for checking what a branch makes true by the end.",
                    internals: "The Outcomes result tab follows the selected route scope and keeps the consequence subject and scale visible.",
                    trySection: "Find one consequence present on one route but absent on another.",
                    sectionId: "analytics",
                    controlId: "analytics-path-outcomes"),
                new GuidedTourStep(
                    id: "analytics-path-order",
                    title: "Compare told order with story time",
                    whatItDoes: "Path Order crosses the order in which Scenes are told with the time those Scenes occur in the story.",
                    internals: "Crossings can reveal flashbacks, reordered reveals, and scenes whose narrative position differs from their story position.",
                    trySection: "Open one crossing and inspect the Scene at that point in the manuscript.",
                    sectionId: "analytics",
                    controlId: "analytics-path-order"),
                new GuidedTourStep(
                    id: "analytics-timelines",
                    title: "Compare routes and endings",
                    whatItDoes: "Path Flow shows how threads travel together and split. Results compares final Fortune, Relationships, and Outcomes, while Order compares when Scenes are told with when they occur.",
                    internals: "Use the route tabs to move from one complete Timeline to comparisons across routes. A result can open its contributing Scene when a source is available.",
                    trySection: "Choose two routes and find their first different consequence.",
                    sectionId: "analytics",
                    controlId: "analytics-timelines"),
                new GuidedTourStep(
                    id: "analytics-details",
                    title: "Build a revision list",
                    whatItDoes: "Details > Review collects structural findings and warnings into a revision list.",
                    internals: "Open a finding to return to its affected Scene, Tag, Workspace branch, or other source when the project contains one.",
                    trySection: "Filter the findings to the Scenes you intend to revise next.",
                    sectionId: "analytics",
                    controlId: "analytics-details"),
                new GuidedTourStep(
                    id: "analytics-details-explore",
                    title: "Explore a revision question",
                    whatItDoes: "Details > Explore offers guided questions about the project's structure, coverage, arcs, routes, and manuscript.",
                    internals: "Each card explains what it needs, what it can show, and where it opens. Cards remain honest when the current project does not have enough evidence.",
                    trySection: "Open one available Explore card and follow its destination.",
                    sectionId: "analytics",
                    controlId: "analytics-details-explore"),
                new GuidedTourStep(
                    id: "analytics-details-notes",
                    title: "Collect notes and comments",
                    whatItDoes: "Details > Notes gathers working notes and draft comments by Scene so they can become a practical revision queue.",
                    internals: "A note or comment opens the Scene that owns it, while the list keeps the surrounding reading order visible.",
                    trySection: "Open a note or comment and decide whether it still belongs in the next revision pass.",
                    sectionId: "analytics",
                    controlId: "analytics-details-notes"),
                new GuidedTourStep(
                    id: "analytics-details-ignored",
                    title: "Review ignored findings",
                    whatItDoes: "Details > Ignored keeps findings you set aside without deleting the underlying project evidence.",
                    internals: "Restore an ignored finding when it becomes relevant again. Ignoring is a review-list choice, not a change to the manuscript.",
                    trySection: "Open the ignored list and restore one finding if it needs to return to Review.",
                    sectionId: "analytics",
                    controlId: "analytics-details-ignored"),
                new GuidedTourStep(
                    id: "analytics-reference",
                    title: "Read the rule behind a result",
                    whatItDoes: "Details > Reference lists the checks and views Elvoro can produce, including those that do not yet have enough project data.",
                    internals: "Each entry states what raises the check or enables the view, where it opens, and how its initial result is chosen.",
                    trySection: "Find one unavailable view and read what project data it requires.",
                    sectionId: "analytics",
                    controlId: "analytics-reference"),
                new GuidedTourStep(
                    id: "analytics-manuscript-word-count",
                    title: "Track manuscript word count",
                    whatItDoes: "Manuscript > Word Count shows how much prose each Scene contains and how the draft grows through the story.",
                    internals: "Use the route, folder, and aggregation choices to compare the whole manuscript with a focused section.",
                    trySection: "Find a short Scene and a long Scene, then open both from the chart.",
                    sectionId: "analytics",
                    controlId: "analytics-manuscript-word-count"),
                new GuidedTourStep(
                    id: "analytics-manuscript-stats",
                    title: "Review manuscript statistics",
                    whatItDoes: "Manuscript > Stats gathers word count, sentence and paragraph measures, reading estimates, and readability information in one place.",
                    internals: "These values describe the current manuscript projection. They are evidence for revision, not a replacement for reading the prose.",
                    trySection: "Review the statistics, then open a Scene whose length or readability stands out.",
                    sectionId: "analytics",
                    controlId: "analytics-manuscript-stats"),
                new GuidedTourStep(
                    id: "analytics-manuscript-passages",
                    title: "Read Tag passages together",
                    whatItDoes: "Manuscript > Passages gathers the places where a chosen Tag is mentioned, in scene order, so you can review a thread without searching the draft one occurrence at a time.",
                    internals: "The list and graph views use the same selected Tag and route scope. A passage opens its Scene and keeps the surrounding context available.",
                    trySection: "Choose a recurring Tag and read its passages from the first appearance to the last.",
                    sectionId: "analytics",
                    controlId: "analytics-manuscript-passages"))),
        new GuidedTourChapter(
            id: "beta-reading",
            title: "Beta Reading",
            summary: "Send a review package to your readers, read what comes back, and answer someone else's package yourself.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "beta-reading-find-readers",
                    title: "Find readers before you need them",
                    whatItDoes: "Finding beta readers is a numbers exercise before it is a craft one. Invite twelve to twenty people to end up with four to eight who actually finish. Most of the loss happens in the first week, and almost none of it is about your writing. Ask every reader for a date they expect to be done by, then check in once at the halfway point instead of waiting in silence until that date passes.",
                    internals: "Readers come from the places writers already gather: online writing communities, forums and reading groups for your genre, critique circles in person or over video, a newsletter or social following, and the writers you have already read for. Swapping a read for a read is the most reliable of these, because the other person knows what finishing one costs. Friends and family are the least reliable, not because they flatter you, but because they answer a warmer question than the one you asked. A pitch that gets a yes is four short lines: what the story is and roughly how long, what you want to know (pace, confusion, whether they cared), the date you need it back, and what they get in return. Say plainly that partial feedback is welcome, because a reader who stops at chapter four and says why is worth more than one who says nothing for a month.",
                    trySection: "Write your four-line pitch, send it to three people this week, and agree a date with each of them before you export.",
                    sectionId: "beta-reading",
                    controlId: "beta-reading-page"),
                new GuidedTourStep(
                    id: "beta-reading-create-sheet",
                    title: "Send a review package",
                    whatItDoes: "Send to Readers has four cards: which timelines readers see, how much of the story (everything by default, with Narrow to uncheck folders), what they receive, and what you are asking. That last card sets the levels readers answer at, the Metrics they score, with presets for a quick start, and your own questions, with templates, and flags any question that will not reach a reader because its level is off.",
                    internals: "The recap estimates what you are asking of a reader, roughly how many scores and how many questions, before you export. Exporting writes one review-ready file. A reader opens it in the free web viewer or in desktop Review, and their reading and their answers live inside that same copy; finishing means sending the file back to you.",
                    trySection: "Open Send to Readers, choose a Metric or two, check the recap's reader-burden line, and export.",
                    sectionId: "beta-reading",
                    controlId: "beta-reading-page"),
                new GuidedTourStep(
                    id: "beta-reading-imported-feedback",
                    title: "Collect responses in Feedback Groups",
                    whatItDoes: "Feedback Groups is a rail of groups shown as folders, with each round's packages nested inside; returns that answer the same story version pool together on their own. Selecting a group opens Files or Summary; Summary gathers the passages several readers marked and the weak and strong scenes their scores and reactions point to, with a toggle for whether cut scenes count. Selecting a package inside a group opens its own coverage and import detail.",
                    internals: "Importing always asks which group a package belongs to; when the story has no group yet, naming one is the only step. Compare appears once two or more rounds actually carry responses, so you can set two rounds side by side.",
                    trySection: "Import an example response package into a new group, then open its Summary tab.",
                    sectionId: "beta-reading",
                    controlId: "beta-reading-page"),
                new GuidedTourStep(
                    id: "beta-reading-review",
                    title: "Read one group's results",
                    whatItDoes: "Feedback Results reads one group at a time through a toolbar of group, timeline, and view mode, with a reader legend on the side and a report button; options that do not apply to the current group, such as a timeline picker with only one route, step aside rather than clutter the bar.",
                    internals: "Overview leads with the facts, a meter per Metric, and a chart of how many readers reached each place in the story, counting a reader as having read a place once they answered about it or spent at least half the average time there. Metrics lets you pick one Metric to see its curve with a dot per reader, and overlay your own scoring for comparison. Comments browses your story's own chapter and scene tree, cut scenes shown in place, with marks and comments beside the prose and filters by mark kind, stamp, and triage. Back in a scene's own editor, the same marks show inline in its Reader Feedback panel once the panel is open and the editor's markup eye is on, and each row names how many readers marked that passage.",
                    trySection: "Open a group's results, switch to Metrics, and pick a scored Metric.",
                    sectionId: "beta-reading",
                    controlId: "beta-reading-page"),
                new GuidedTourStep(
                    id: "beta-reading-review-project",
                    title: "Read and answer someone else's story",
                    whatItDoes: "Review a Story opens a review-ready file and reads it scene by scene beside a response panel: pick a level, score the Metrics, leave a comment. The panel always answers about whatever you are currently reading.",
                    internals: "The [Review|Overall] segment is the way to reach checkout: Overall shows every response you gave and what the author still asked for, and lets you export anyway rather than blocking you when something is left blank. The leading close button saves your progress and returns to the entry screen without losing it.",
                    trySection: "Open Review a Story with the bundled sample package and answer one scene.",
                    sectionId: "beta-reading",
                    controlId: "beta-reading-page"))),
        new GuidedTourChapter(
            id: "settings-and-export",
            title: "Settings and export",
            summary: "Adjust the application and prepare work for other people.",
            steps: ImmutableArray.Create(
                new GuidedTourStep(
                    id: "appearance-settings",
                    title: "Adjust appearance and motion",
                    whatItDoes: "Settings controls the application theme, interface and reading typefaces, ambient backdrop, shortcuts, and visible sections.",
                    internals: "Reduce motion keeps the selected colours and texture while stopping animated effects.",
                    trySection: "Choose a theme and reading font, then review the shortcut list.",
                    sectionId: "settings",
                    controlId: "settings-page"),
                new GuidedTourStep(
                    id: "export-docx",
                    title: "Export a manuscript",
                    whatItDoes: "File > Export can produce DOCX, Markdown, Fountain, Scrivener transfer formats, and other project outputs. Use the export selection to choose the Scenes and folders to include.",
                    internals: "DOCX preserves supported manuscript formatting and can include draft comments as Word comments. Export reads the project without changing it.",
                    trySection: "Open Export, choose a small section of the manuscript, and preview the selection before saving.",
                    sectionId: "settings",
                    controlId: "settings-export"),
                new GuidedTourStep(
                    id: "share-project-website",
                    title: "Share an offline story presentation",
                    whatItDoes: "Story Presentation export creates one HTML file that opens in an ordinary browser without Elvoro or a web server.",
                    internals: "Settings > Export controls whether the presentation includes manuscript text, Tag pages, Background Notes, and images.",
                    trySection: "Open Settings > Export, review the included content, then use File > Export > Share with readers > Story Presentation.",
                    sectionId: "settings",
                    controlId: "settings-export"),
                new GuidedTourStep(
                    id: "autosave-and-backups",
                    title: "Understand saving",
                    whatItDoes: "Elvoro autosaves project changes after commands, including Undo and Redo. Save As moves the live project to a destination you choose.",
                    internals: "Verified backups support recovery from storage or project problems. Exported documents are separate copies and do not replace the working project.",
                    trySection: "Use Save As when you want the working project in a different folder; use Export when you need a document for someone else.",
                    sectionId: "settings",
                    controlId: "settings-page"))));

    /// <summary>Finds the chapter and zero-based step index for a durable step identifier.</summary>
    public static (int Chapter, int Step)? FindStep(string stepId)
    {
        // Rejects a bad argument before the scan starts. A null id throws ArgumentNullException,
        // and an empty or whitespace-only id throws ArgumentException. Because of this, the loop
        // below never compares against a blank string, and bad input is reported as a caller error
        // rather than returned as "not found".
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        // Scans the chapters in the order they are declared in Chapters, and within each chapter
        // scans its steps in order. The returned pair is therefore the position in the list, not
        // anything stored on the step. If chapters or steps are inserted, removed or reordered,
        // the same id gives a different pair. For example, "quick-open" is the third step of the
        // first chapter, so it gives (0, 2). Moving "getting-started" below "library" would make
        // it (1, 2). Chapters is a get-only property initialised once, so each read of Count and
        // of the indexer uses the same list.
        for (var c = 0; c < Chapters.Count; c++)
        {
            // Reads the chapter's step list once per chapter instead of once per inner iteration.
            // The inner loop uses only Count and the indexer, so a step is identified purely by
            // its position within that chapter. For example, "tags" is the second step of the
            // "library" chapter and gives (1, 1).
            var steps = Chapters[c].Steps;
            // Compares step ids with string ==, which is an ordinal, case-sensitive match.
            // "Quick-Open" does not find "quick-open". Only step ids are searched. Chapter ids,
            // sectionId and controlId values are not, so "library-tags" (a controlId) and
            // "importing" (a chapter id) both give null, while "library-import" matches the step
            // with that id. The first match in scan order is returned. If the same step id were
            // ever given to two steps, the later one could not be reached through this method.
            // Both returned numbers are zero-based.
            for (var s = 0; s < steps.Count; s++)
                if (steps[s].Id == stepId)
                    return (c, s);
        }

        // Reached only when no step in any chapter has the requested id, including when a chapter
        // has no steps at all. Returning null here, rather than throwing, lets a caller treat an
        // unknown or retired step id as "not in the current tour" and fall back to another
        // starting point.
        return null;
    }
}
