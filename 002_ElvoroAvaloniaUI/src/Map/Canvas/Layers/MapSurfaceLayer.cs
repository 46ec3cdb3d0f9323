using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.Commands.AppDomain.Map;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Enums;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Map;

namespace Elvoro.AvaloniaUI.Map.Canvas.Layers;

/// <summary>
/// The Map canvas's interactive surface. It holds the state the view pushes (map, active map
/// image, timeline step, tracked tag), turns it into the map frame messages the compositor draws
/// (markers, subject discs, trail, tween), and handles the map's own gestures: placing a location,
/// dragging a marker, drawing a polygon region, opening a location or subject.
/// World space is the map image's pixel space: (0, 0) at its top left, its size from the image
/// (1600 by 1000 for a map without one). Location points are stored normalized (0..1).
/// </summary>
internal sealed class MapSurfaceLayer : CanvasLayer
{
    /// <summary>World size of a map without a usable image; the same fallback the containment index uses.</summary>
    private const int FallbackWorldWidth = 1600;
    private const int FallbackWorldHeight = 1000;

    /// <summary>The longest side the map image is decoded at.</summary>
    private const int ImageDecodeSide = 4096;

    /// <summary>Screen distance a marker press must travel before it counts as a drag, not a click.</summary>
    private const double DragThreshold = 3.0;

    /// <summary>Screen distance from the first vertex that closes a polygon being drawn.</summary>
    private const double PolygonCloseDistance = 10.0;

    /// <summary>Extra screen slack around a marker pin for hit-testing.</summary>
    private const double HitSlack = 4.0;

    /// <summary>Fraction of a tween over which entering subjects fade in and leaving ones fade out.</summary>
    private const double TweenFadeWindow = 0.25;

    private static readonly IBrush PolygonFill = new SolidColorBrush(Color.FromArgb(40, 255, 196, 0));
    private static readonly IPen PolygonPen = new Pen(new SolidColorBrush(Color.FromArgb(230, 255, 196, 0)), 2);
    private static readonly IPen PolygonPreviewPen = new Pen(new SolidColorBrush(Color.FromArgb(160, 255, 196, 0)), 1.5,
        new DashStyle([4, 3], 0));
    private static readonly IBrush VertexBrush = new SolidColorBrush(Color.FromArgb(255, 255, 196, 0));

    private readonly CanvasImageStore _imageStore = new();
    private readonly List<MapSubjectSpec> _subjects = [];
    private readonly List<PointD> _polygonVertices = [];

    private CompositorContentVisual? _content;

    private TagId? _placingTagId;
    private LocationPoint? _polygonPoint;
    private PointD? _polygonHover;

    private LocationPoint? _dragPoint;
    private MapPoint _dragFrom;
    private MapPoint _dragCurrent;
    private PointD _dragStartWorld;
    private bool _dragMoved;

    private Guid? _hoveredTagId;
    private Guid? _selectedTagId;

    public MapSurfaceLayer()
    {
        ClipToBounds = true;
        // A decode finishing later resends the snapshot so the map image appears once it is ready.
        _imageStore.ImageDecoded += _ => RefreshCompositor();
    }

    /// <summary>A location's name was asked to open (double click, or "Open" in its menu).</summary>
    public event Action<TagId>? TagPeekRequested;

    /// <summary>Place mode ended, placed or cancelled; the view model clears its pending location.</summary>
    public event Action? PlaceCancelled;

    /// <summary>A map edit the surface ran was refused.</summary>
    public event Action<CommandError>? CommandFailed;

    // MARK: - Pushed state

    public MapManager? Map { get; set; }

    public LibraryManager? Definitions { get; set; }

    /// <summary>The containment trail text of a location ("in Old Town, in Harbor"), for its tooltip.</summary>
    public Func<TagId, string?>? ContainmentTrailLookup { get; set; }

    public MapImageId ActiveMapId { get; set; } = MapImageId.None;

    public MapTimelineCalculator? Timeline { get; set; }

    public IReadOnlyList<MapTimelineStep> Sequence { get; set; } = [];

    public int CurrentStep { get; set; }

    /// <summary>The tag types whose subjects are drawn; null draws every type.</summary>
    public IReadOnlySet<Guid>? AllowedSubjectTypeIds { get; set; }

    public TagId? TrackedTagId { get; set; }

    public FocusTimelineRoute? Route { get; set; }

    public IReadOnlySet<Guid> ExitOutcomeIds { get; set; } = new HashSet<Guid>();

    protected override CommandManager? CommandManager => Map?.CommandManager;

    // MARK: - Modes

    /// <summary>True while a location waits for the click that places it.</summary>
    public bool IsPlacing => _placingTagId is not null;

    /// <summary>True while a polygon region is being drawn.</summary>
    public bool IsDrawingRegion => _polygonPoint is not null;

    /// <summary>Arms place mode: the next press on the map image places <paramref name="locationTagId"/> there.</summary>
    public void BeginPlace(TagId locationTagId)
    {
        CancelPolygonDraw();
        CancelActiveInteraction();
        _placingTagId = locationTagId;
        Cursor = new Cursor(StandardCursorType.Cross);
        Focus();
    }

    /// <summary>Leaves place mode without placing; the view model hears of it through <see cref="PlaceCancelled"/>.</summary>
    public void CancelPlace()
    {
        if (_placingTagId is null) return;
        EndPlace();
    }

    private void EndPlace()
    {
        _placingTagId = null;
        Cursor = Cursor.Default;
        PlaceCancelled?.Invoke();
    }

    /// <summary>Starts drawing a polygon outline for <paramref name="point"/>; each press adds a vertex.</summary>
    public void BeginPolygonDraw(LocationPoint point)
    {
        ArgumentNullException.ThrowIfNull(point);
        CancelPlace();
        CancelActiveInteraction();
        _polygonPoint = point;
        _polygonVertices.Clear();
        _polygonHover = null;
        Cursor = new Cursor(StandardCursorType.Cross);
        Focus();
        InvalidateVisual();
    }

    /// <summary>Drops a half-drawn polygon.</summary>
    public void CancelPolygonDraw()
    {
        if (_polygonPoint is null && _polygonVertices.Count == 0) return;
        _polygonPoint = null;
        _polygonVertices.Clear();
        _polygonHover = null;
        Cursor = Cursor.Default;
        InvalidateVisual();
    }

    /// <summary>Drops a marker drag in progress, putting the marker back where it was.</summary>
    public void CancelActiveInteraction()
    {
        if (_dragPoint is null) return;
        _dragPoint = null;
        _dragMoved = false;
        SendMarkers();
    }

    // MARK: - Geometry

    private MapImage? ActiveMap =>
        Map?.GetAllMaps().FirstOrDefault(map => map.Id == ActiveMapId);

    private (double Width, double Height) WorldSize()
    {
        if (ActiveMap?.Image is { } asset && _imageStore.SourceDimensions(asset) is { } size
            && size.Width > 0 && size.Height > 0)
            return (size.Width, size.Height);
        return (FallbackWorldWidth, FallbackWorldHeight);
    }

    /// <summary>The map image's world rectangle — what Fit frames and the camera clamp keeps on screen.</summary>
    public (double Left, double Top, double Width, double Height) ImageWorldBounds()
    {
        var (width, height) = WorldSize();
        return (0, 0, width, height);
    }

    /// <summary>The world position of a stored (normalized) map point on the active map.</summary>
    public (double X, double Y) WorldPositionOf(MapPoint point)
    {
        var (width, height) = WorldSize();
        return (point.Nx * width, point.Ny * height);
    }

    private PointD ToNormalized(double worldX, double worldY)
    {
        var (width, height) = WorldSize();
        return new PointD(worldX / width, worldY / height);
    }

    private double CurrentScale => CanvasVm?.Scale is > 0 and var scale ? scale : 1d;

    private static MapVisualStyle Style => MapVisualStyle.Canonical;

    private IEnumerable<LocationPoint> ActivePoints =>
        Map is null || ActiveMapId == MapImageId.None ? [] : Map.PointsOn(ActiveMapId);

    /// <summary>A point as it is drawn now: the drag preview for the dragged point, else its stored position.</summary>
    private MapPoint DisplayedPosition(LocationPoint point) =>
        _dragPoint is not null && _dragPoint.Id == point.Id ? _dragCurrent : point.Position;

    // MARK: - Hit testing

    /// <summary>The location under a world point: a marker pin first, then the smallest region containing it.</summary>
    public LocationPoint? HitTestAt(double worldX, double worldY) =>
        PinHitAt(worldX, worldY) ?? RegionHitAt(worldX, worldY);

    private LocationPoint? PinHitAt(double worldX, double worldY)
    {
        var scale = CurrentScale;
        var radiusScreen = Math.Max(Style.MinimumMarkerScreenRadius, Style.MarkerWorldRadius * scale) + HitSlack;
        var radiusWorld = radiusScreen / scale;
        LocationPoint? best = null;
        var bestDistance = double.MaxValue;
        foreach (var point in ActivePoints)
        {
            var (x, y) = WorldPositionOf(DisplayedPosition(point));
            var distance = Math.Sqrt(((x - worldX) * (x - worldX)) + ((y - worldY) * (y - worldY)));
            if (distance <= radiusWorld && distance < bestDistance)
            {
                best = point;
                bestDistance = distance;
            }
        }

        return best;
    }

    private LocationPoint? RegionHitAt(double worldX, double worldY)
    {
        var (width, height) = WorldSize();
        var target = ToNormalized(worldX, worldY);
        LocationPoint? best = null;
        var bestArea = double.MaxValue;
        foreach (var point in ActivePoints)
        {
            var position = DisplayedPosition(point);
            if (position.Region is not { } region) continue;
            if (!MapRegionGeometry.Contains(region, new PointD(position.Nx, position.Ny), target, width, height)) continue;
            var area = MapRegionGeometry.WorldArea(region, width, height);
            if (area < bestArea)
            {
                best = point;
                bestArea = area;
            }
        }

        return best;
    }

    /// <summary>The subject disc under a world point, if any.</summary>
    public BaseTag? SubjectHitTestAt(double worldX, double worldY)
    {
        var scale = CurrentScale;
        var baseRadius = Math.Max(Style.MinimumMarkerScreenRadius, Style.SubjectWorldRadius * scale) / scale;
        // Later discs are drawn over earlier ones, so the search runs back to front.
        for (var index = _subjects.Count - 1; index >= 0; index--)
        {
            var subject = _subjects[index];
            var radius = baseRadius * subject.DiscScale;
            var dx = subject.WorldX - worldX;
            var dy = subject.WorldY - worldY;
            if ((dx * dx) + (dy * dy) <= radius * radius)
                return FindTag(subject.TagId);
        }

        return null;
    }

    /// <summary>
    /// Whether a press here lands on nothing of the map's own — no pin, no subject — and no mode
    /// wants the press. Region interiors count as empty so a large region can still be panned
    /// across.
    /// </summary>
    public bool IsEmptyAt(double worldX, double worldY) =>
        !IsPlacing && !IsDrawingRegion
        && PinHitAt(worldX, worldY) is null
        && SubjectHitTestAt(worldX, worldY) is null;

    /// <summary>The current world position of a subject's disc, when it is drawn at this step.</summary>
    public (double X, double Y)? PositionOfSubject(TagId tagId)
    {
        foreach (var subject in _subjects)
        {
            if (subject.TagId == tagId.Value)
                return (subject.WorldX, subject.WorldY);
        }

        return null;
    }

    public string LocationName(TagId locationTagId) => FindTag(locationTagId.Value)?.Name ?? string.Empty;

    private BaseTag? FindTag(Guid tagId) => Definitions?.Registry.FindTag(new TagId(tagId));

    // MARK: - Pointer gestures

    /// <summary>
    /// A left press the host did not take as a pan. True when the surface wants the pointer
    /// captured (a marker drag begins).
    /// </summary>
    public bool HandleLeftPress(double worldX, double worldY, KeyModifiers modifiers, int clickCount)
    {
        if (IsPlacing)
        {
            PlaceAt(worldX, worldY);
            return false;
        }

        if (IsDrawingRegion)
        {
            AddPolygonVertex(worldX, worldY, clickCount);
            return false;
        }

        if (SubjectHitTestAt(worldX, worldY) is { } subject)
        {
            if (clickCount >= 2) TagPeekRequested?.Invoke(subject.Id);
            return false;
        }

        if (HitTestAt(worldX, worldY) is not { } point) return false;

        Select(point.LocationTagId.Value);
        if (clickCount >= 2)
        {
            TagPeekRequested?.Invoke(point.LocationTagId);
            return false;
        }

        // Only a pin press drags; a press inside a region's interior selects it without moving it.
        if (PinHitAt(worldX, worldY) is null) return false;

        _dragPoint = point;
        _dragFrom = point.Position;
        _dragCurrent = point.Position;
        _dragStartWorld = new PointD(worldX, worldY);
        _dragMoved = false;
        return true;
    }

    public override void HandleCapturedMove(double worldX, double worldY)
    {
        if (_dragPoint is null) return;
        var scale = CurrentScale;
        var dxScreen = (worldX - _dragStartWorld.X) * scale;
        var dyScreen = (worldY - _dragStartWorld.Y) * scale;
        if (!_dragMoved && ((dxScreen * dxScreen) + (dyScreen * dyScreen)) < DragThreshold * DragThreshold) return;
        _dragMoved = true;

        var (width, height) = WorldSize();
        var requested = new PointD(
            _dragFrom.Nx + ((worldX - _dragStartWorld.X) / width),
            _dragFrom.Ny + ((worldY - _dragStartWorld.Y) / height));
        _dragCurrent = MoveTo(_dragFrom, requested);
        SendMarkers();
    }

    public override void HandleCapturedRelease()
    {
        if (_dragPoint is not { } point) return;
        var moved = _dragMoved;
        var from = _dragFrom;
        var to = _dragCurrent;
        _dragPoint = null;
        _dragMoved = false;
        if (moved && !from.Equals(to) && Map is { } map)
        {
            var moves = new Dictionary<Guid, (MapPoint From, MapPoint To)> { [point.Id.Value] = (from, to) };
            if (!ExecuteAndRefresh(new LocationPointSetCommand(() => map, moves)))
                SendMarkers();
            return;
        }

        SendMarkers();
    }

    public override void HandleCaptureCanceled() => CancelActiveInteraction();

    public override void HandleHover(double worldX, double worldY)
    {
        if (IsDrawingRegion)
        {
            _polygonHover = ClampNormalized(ToNormalized(worldX, worldY));
            InvalidateVisual();
            return;
        }

        if (IsPlacing) return;

        var point = HitTestAt(worldX, worldY);
        var hovered = point?.LocationTagId.Value;
        var overSubject = point is null && SubjectHitTestAt(worldX, worldY) is not null;
        Cursor = point is not null || overSubject ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        if (hovered == _hoveredTagId) return;
        _hoveredTagId = hovered;
        ToolTip.SetTip(this, point is null ? null : HoverText(point));
        SendInteractionState();
    }

    /// <summary>The pointer left the canvas: hover chrome goes.</summary>
    public void HandleHoverEnd()
    {
        if (_polygonHover is not null)
        {
            _polygonHover = null;
            InvalidateVisual();
        }

        if (_hoveredTagId is null) return;
        _hoveredTagId = null;
        ToolTip.SetTip(this, null);
        SendInteractionState();
    }

    private string HoverText(LocationPoint point)
    {
        var name = LocationName(point.LocationTagId);
        var trail = ContainmentTrailLookup?.Invoke(point.LocationTagId);
        return string.IsNullOrWhiteSpace(trail) ? name : $"{name}\n{trail}";
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (IsPlacing) { CancelPlace(); e.Handled = true; return; }
            if (IsDrawingRegion) { CancelPolygonDraw(); e.Handled = true; return; }
        }

        base.OnKeyDown(e);
    }

    private void Select(Guid? tagId)
    {
        if (_selectedTagId == tagId) return;
        _selectedTagId = tagId;
        SendInteractionState();
    }

    // MARK: - Edits

    private void PlaceAt(double worldX, double worldY)
    {
        if (_placingTagId is not { } tagId || Map is not { } map || ActiveMapId == MapImageId.None) return;
        var (width, height) = WorldSize();
        // A press outside the map image places nothing and keeps place mode armed.
        if (worldX < 0 || worldY < 0 || worldX > width || worldY > height) return;

        var anchor = ToNormalized(worldX, worldY);
        // Placing again moves the location; a circle or square footprint travels with it, a
        // polygon (drawn for the old spot) does not.
        var region = map.PointFor(ActiveMapId, tagId)?.Position.Region is { Kind: not MapRegionShapeKind.Polygon } kept
            ? kept
            : null;
        var point = new LocationPoint(ActiveMapId, tagId, new MapPoint(anchor.X, anchor.Y, region));
        _placingTagId = null;
        Cursor = Cursor.Default;
        if (ExecuteAndRefresh(new LocationPointPlaceCommand(() => map, point)))
            Select(tagId.Value);
        PlaceCancelled?.Invoke();
    }

    /// <summary>Removes <paramref name="point"/> from its map (the location tag itself stays).</summary>
    public void DeleteAt(LocationPoint point)
    {
        ArgumentNullException.ThrowIfNull(point);
        if (Map is not { } map) return;
        if (_selectedTagId == point.LocationTagId.Value) _selectedTagId = null;
        ExecuteAndRefresh(new LocationPointRemoveCommand(() => map, [point.Id]));
    }

    /// <summary>
    /// Gives <paramref name="point"/> a circle or square footprint, or makes it a plain point
    /// again (<paramref name="kind"/> null). A polygon is drawn with <see cref="BeginPolygonDraw"/>.
    /// </summary>
    public void SetRegionShape(LocationPoint point, MapRegionShapeKind? kind)
    {
        ArgumentNullException.ThrowIfNull(point);
        var current = point.Position.Region;
        // Switching between circle and square keeps the size; anything else starts at the default.
        var size = current is { Kind: MapRegionShapeKind.Circle or MapRegionShapeKind.Square }
            ? current.Size
            : MapRegionGeometry.DefaultNormalizedSize;
        MapRegionShape? region = kind switch
        {
            null => null,
            MapRegionShapeKind.Circle => MapRegionShape.Circle(size),
            MapRegionShapeKind.Square => MapRegionShape.Square(size),
            _ => current,
        };
        SetPosition(point, point.Position with { Region = region });
    }

    private void SetPosition(LocationPoint point, MapPoint to)
    {
        if (Map is not { } map || point.Position.Equals(to)) return;
        var moves = new Dictionary<Guid, (MapPoint From, MapPoint To)> { [point.Id.Value] = (point.Position, to) };
        ExecuteAndRefresh(new LocationPointSetCommand(() => map, moves));
    }

    private static MapPoint MoveTo(MapPoint from, PointD requested)
    {
        if (from.Region is not { } region)
        {
            var clamped = ClampNormalized(requested);
            return new MapPoint(clamped.X, clamped.Y);
        }

        var (anchor, shape) = MapRegionGeometry.Translate(new PointD(from.Nx, from.Ny), region, requested);
        return new MapPoint(anchor.X, anchor.Y, shape);
    }

    private static PointD ClampNormalized(PointD point) =>
        new(Math.Clamp(point.X, 0, 1), Math.Clamp(point.Y, 0, 1));

    private void AddPolygonVertex(double worldX, double worldY, int clickCount)
    {
        var vertex = ClampNormalized(ToNormalized(worldX, worldY));
        if (_polygonVertices.Count >= MapRegionGeometry.MinimumPolygonVertexCount
            && (clickCount >= 2 || IsNearFirstVertex(worldX, worldY)))
        {
            FinishPolygon();
            return;
        }

        if (_polygonVertices.Count >= MapRegionGeometry.MaximumPolygonVertexCount) return;
        // The second press of a double click lands on the vertex the first press added.
        if (_polygonVertices.Count > 0 && _polygonVertices[^1] == vertex) return;
        _polygonVertices.Add(vertex);
        InvalidateVisual();
    }

    private bool IsNearFirstVertex(double worldX, double worldY)
    {
        if (_polygonVertices.Count == 0) return false;
        var (width, height) = WorldSize();
        var first = _polygonVertices[0];
        var scale = CurrentScale;
        var dx = ((first.X * width) - worldX) * scale;
        var dy = ((first.Y * height) - worldY) * scale;
        return ((dx * dx) + (dy * dy)) <= PolygonCloseDistance * PolygonCloseDistance;
    }

    private void FinishPolygon()
    {
        if (_polygonPoint is not { } point) return;
        var vertices = _polygonVertices.ToList();
        CancelPolygonDraw();
        if (vertices.Count < MapRegionGeometry.MinimumPolygonVertexCount) return;

        var (width, height) = WorldSize();
        var shape = MapRegionShape.Polygon(vertices);
        var anchor = new PointD(point.Position.Nx, point.Position.Ny);
        // A polygon must hold its own anchor; one drawn away from the pin moves the pin to the
        // polygon's centre.
        if (!MapRegionGeometry.Contains(shape, anchor, anchor, width, height))
            anchor = new PointD(vertices.Average(vertex => vertex.X), vertices.Average(vertex => vertex.Y));
        if (!MapRegionGeometry.IsValid(shape, anchor))
        {
            CommandFailed?.Invoke(new CommandError(
                "That outline can't be used: draw a simple shape (no crossing edges) around the location.",
                CommandErrorType.SoftError));
            return;
        }

        SetPosition(point, new MapPoint(anchor.X, anchor.Y, shape));
    }

    protected override void OnAfterExecute() => RefreshCompositor();

    protected override void OnCommandFailed(CommandError error) => CommandFailed?.Invoke(error);

    // MARK: - Compositor

    /// <summary>Connects the compositor visual the surface feeds; a full sync resends everything.</summary>
    public void AttachContentVisual(CompositorContentVisual content)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _content.FullSync = RefreshCompositor;
    }

    /// <summary>Resends the whole map frame: image, markers, subjects, trail and interaction state.</summary>
    public void RefreshCompositor()
    {
        if (_content is null) return;
        var (width, height) = WorldSize();
        var image = ActiveMap?.Image is { } asset ? _imageStore.Get(asset, ImageDecodeSide) : null;
        RebuildSubjects();
        // A map without a decoded image sends none; the frame then draws its placeholder.
        _content.Send(new MapSurfaceSnapshotMsg(
            MapPaletteCapture.Capture(),
            image!,
            (int)width,
            (int)height,
            BuildMarkers(),
            [],
            _subjects.ToList()));
        SendTrail();
        SendInteractionState();
    }

    private void SendMarkers() => _content?.Send(new MapSurfaceBatchMsg(BuildMarkers()));

    private void SendInteractionState() =>
        _content?.Send(new MapInteractionStateMsg(_hoveredTagId, _selectedTagId));

    private List<MarkerSpec> BuildMarkers()
    {
        var markers = new List<MarkerSpec>();
        var (width, height) = WorldSize();
        foreach (var point in ActivePoints)
        {
            var position = DisplayedPosition(point);
            var tag = FindTag(point.LocationTagId.Value);
            var fill = TagFill(tag, MapPaletteSnapshot.Default.DefaultMarker);
            var worldX = position.Nx * width;
            var worldY = position.Ny * height;
            MapRegionShapeKind? kind = null;
            double regionSize = 0;
            IReadOnlyList<MapRegionVertexSpec>? vertices = null;
            double regionTop = 0;
            if (position.Region is { } region)
            {
                kind = region.Kind;
                var anchor = new PointD(position.Nx, position.Ny);
                switch (region.Kind)
                {
                    case MapRegionShapeKind.Circle:
                        regionSize = MapRegionGeometry.WorldSize(region.Size, width);
                        regionTop = worldY - regionSize;
                        break;
                    case MapRegionShapeKind.Square:
                        vertices = ToWorld(MapRegionGeometry.SquareVertices(anchor, region.Size, width, height), width, height);
                        break;
                    default:
                        vertices = ToWorld(region.Vertices, width, height);
                        break;
                }

                if (vertices is { Count: > 0 })
                    regionTop = vertices.Min(vertex => vertex.WorldY);
            }

            markers.Add(new MarkerSpec(
                worldX,
                worldY,
                fill,
                tag?.Name ?? string.Empty,
                point.LocationTagId.Value,
                null,
                null,
                kind,
                regionSize,
                vertices,
                regionTop));
        }

        return markers;
    }

    private static List<MapRegionVertexSpec> ToWorld(IEnumerable<PointD> vertices, double width, double height) =>
        vertices.Select(vertex => new MapRegionVertexSpec(vertex.X * width, vertex.Y * height)).ToList();

    private static RgbaColor TagFill(BaseTag? tag, RgbaColor fallback)
    {
        if (tag is null) return fallback;
        var own = tag.Color.BodyColor;
        if (!string.IsNullOrWhiteSpace(own)) return RgbaColor.ParseOr(own, fallback);
        return RgbaColor.ParseOr(tag.Type.Color.BodyColor, fallback);
    }

    /// <summary>Subject discs at the current step: the present clusters, then the held ones (last seen earlier).</summary>
    private void RebuildSubjects()
    {
        _subjects.Clear();
        _subjects.AddRange(SubjectsAt(CurrentStep, includeHeld: true, includeOverflow: true));
    }

    private List<MapSubjectSpec> SubjectsAt(int step, bool includeHeld, bool includeOverflow)
    {
        var result = new List<MapSubjectSpec>();
        if (Timeline is not { } timeline || ActiveMapId == MapImageId.None || step < 0 || step >= Sequence.Count)
            return result;

        var current = timeline.ClustersAt(Sequence, step, ActiveMapId.Value, AllowedSubjectTypeIds);
        AddClusters(result, current, held: false, includeOverflow);
        if (includeHeld)
        {
            var held = timeline.HeldClustersAt(Sequence, step, ActiveMapId.Value, current, AllowedSubjectTypeIds);
            AddClusters(result, held, held: true, includeOverflow);
        }

        return result;
    }

    private void AddClusters(List<MapSubjectSpec> result, IEnumerable<MapTimelineCluster> clusters, bool held,
        bool includeOverflow)
    {
        var (width, height) = WorldSize();
        var tracked = TrackedTagId is { } id && id != TagId.None ? id.Value : (Guid?)null;
        foreach (var cluster in clusters)
        {
            var originX = cluster.Position.X * width;
            var originY = cluster.Position.Y * height;
            var members = cluster.SubjectTagIds;
            // The tracked subject always gets an individual disc, so following it never lands on
            // an overflow chip.
            if (tracked is { } trackedId && members.Contains(trackedId))
                members = [trackedId, .. members.Where(member => member != trackedId)];
            var realization = MapClusterLayout.Realize(members.Length);
            for (var index = 0; index < realization.Visible.Length; index++)
            {
                var (slotX, slotY) = realization.Visible[index];
                result.Add(SubjectSpec(members[index], originX + slotX, originY + slotY, held, members[index] == tracked));
            }

            if (includeOverflow && realization.HasOverflow)
            {
                var label = $"+{realization.OverflowCount}";
                result.Add(new MapSubjectSpec(
                    MapClusterLayout.OverflowChipIdentity(cluster.Position.X, cluster.Position.Y, held),
                    originX + realization.OverflowSlot.X,
                    originY + realization.OverflowSlot.Y,
                    MapPaletteSnapshot.Default.Placeholder,
                    label,
                    label,
                    null,
                    MapSubjectImageKind.None,
                    held ? 0.55 : 1,
                    0.85,
                    held,
                    false));
            }
        }
    }

    private MapSubjectSpec SubjectSpec(Guid tagId, double worldX, double worldY, bool held, bool tracked)
    {
        var tag = FindTag(tagId);
        var name = tag?.Name ?? string.Empty;
        var initial = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[0].ToString().ToUpperInvariant();
        return new MapSubjectSpec(
            tagId,
            worldX,
            worldY,
            TagFill(tag, RgbaColors.Gray),
            name,
            initial,
            null,
            MapSubjectImageKind.None,
            held ? 0.55 : 1,
            1,
            held,
            tracked);
    }

    // MARK: - Trail and tween

    /// <summary>Recomputes the tracked tag's visit trail up to the current step and sends it.</summary>
    public void RecomputeTrail() => SendTrail();

    private void SendTrail()
    {
        if (_content is null) return;
        var palette = MapPaletteCapture.Capture();
        var accent = palette.DefaultMarker;
        var points = new List<MapTrailPointSpec>();
        if (Timeline is { } timeline && TrackedTagId is { } tracked && tracked != TagId.None
            && ActiveMapId != MapImageId.None && Sequence.Count > 0)
        {
            var (width, height) = WorldSize();
            foreach (var point in timeline.TrailFor(Sequence, tracked.Value, CurrentStep, ActiveMapId.Value))
                points.Add(new MapTrailPointSpec(point.X * width, point.Y * height));
        }

        _content.Send(new MapTrailBatchMsg(
            points,
            accent with { A = 150 },
            accent,
            2.5,
            3.5,
            4));
    }

    /// <summary>The tracked subject's two ends in the running tween, for the camera follow.</summary>
    public MapTweenSubjectSpec? TrackedTweenSubject { get; private set; }

    /// <summary>The running tween's start on the render clock.</summary>
    public long TweenStartTicks { get; private set; }

    /// <summary>The running tween's length in render-clock ticks.</summary>
    public long TweenDurationTicks { get; private set; }

    /// <summary>Animates every subject from where it is at <paramref name="fromStep"/> to where it is at <paramref name="toStep"/>.</summary>
    public void StartTween(int fromStep, int toStep, double durationMilliseconds)
    {
        var from = SubjectsAt(fromStep, includeHeld: false, includeOverflow: false).ToDictionary(spec => spec.TagId);
        var to = SubjectsAt(toStep, includeHeld: false, includeOverflow: false).ToDictionary(spec => spec.TagId);
        var subjects = new List<MapTweenSubjectSpec>();
        foreach (var id in from.Keys.Concat(to.Keys).Distinct())
        {
            var hasFrom = from.TryGetValue(id, out var fromSpec);
            var hasTo = to.TryGetValue(id, out var toSpec);
            subjects.Add(new MapTweenSubjectSpec(hasFrom, fromSpec, hasTo, toSpec));
        }

        var tracked = TrackedTagId is { } trackedId && trackedId != TagId.None ? trackedId.Value : (Guid?)null;
        TrackedTweenSubject = tracked is { } key
            ? subjects.Where(tween => (tween.HasTo ? tween.To.TagId : tween.From.TagId) == key)
                .Select(tween => (MapTweenSubjectSpec?)tween).FirstOrDefault()
            : null;
        TweenStartTicks = RenderClock.NowTicks;
        TweenDurationTicks = (long)(Math.Max(0, durationMilliseconds) * RenderClock.TicksPerMillisecond);
        _content?.Send(new MapTweenBatchMsg(subjects, TweenStartTicks, TweenDurationTicks, TweenFadeWindow));
    }

    /// <summary>Stops the tween; the frame goes back to the step's clusters.</summary>
    public void ClearTween()
    {
        TrackedTweenSubject = null;
        TweenDurationTicks = 0;
        _content?.Send(new ClearMapTweenMsg());
    }

    // MARK: - Overlay drawing

    /// <summary>Draws the polygon being authored over the compositor frame.</summary>
    protected override void OnDraw(DrawingContext context)
    {
        if (!IsDrawingRegion || _polygonVertices.Count == 0) return;
        if (!TryBeginFrame(out _, out _, out _)) return;
        var (width, height) = WorldSize();
        var screen = _polygonVertices.Select(vertex => ToScreenPoint(vertex.X * width, vertex.Y * height)).ToList();

        if (screen.Count >= 3)
        {
            var geometry = new StreamGeometry();
            using (var stream = geometry.Open())
            {
                stream.BeginFigure(screen[0], true);
                foreach (var point in screen.Skip(1))
                    stream.LineTo(point);
                stream.EndFigure(true);
            }

            context.DrawGeometry(PolygonFill, null, geometry);
        }

        for (var index = 1; index < screen.Count; index++)
            context.DrawLine(PolygonPen, screen[index - 1], screen[index]);

        if (_polygonHover is { } hover)
        {
            var hoverScreen = ToScreenPoint(hover.X * width, hover.Y * height);
            context.DrawLine(PolygonPreviewPen, screen[^1], hoverScreen);
            if (screen.Count >= 2)
                context.DrawLine(PolygonPreviewPen, hoverScreen, screen[0]);
        }

        foreach (var point in screen)
            context.DrawEllipse(VertexBrush, null, point, 3.5, 3.5);
    }
}
