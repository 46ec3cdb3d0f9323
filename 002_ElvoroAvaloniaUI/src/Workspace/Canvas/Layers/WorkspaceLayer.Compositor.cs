using System;
using System.Collections.Generic;
using System.Linq;
using global::Avalonia;
using global::Avalonia.Media;
using global::Avalonia.Threading;
using Elvoro.AppDomain.Workspace.Items;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Rendering.Canvas.Composition;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Workspace;
using Elvoro.Rendering.Workspace.Core;
using Elvoro.VisualCore.Geometry;
using Point = global::Avalonia.Point;
using Rect = Elvoro.VisualCore.Geometry.Rect;
using Size = global::Avalonia.Size;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer
{
    /// <summary>
    ///     Compositor pulse that re-runs hover hit-testing while the canvas is animating — at most
    ///     one tick per composition frame.
    /// </summary>
    private Elvoro.AvaloniaUI.Canvas.Composition.Support.RecipePulse CreateCameraMotionHoverPulse()
    {
        var pulse = new RecipePulse(
            isActive: _ => CanvasVm?.IsAnimating == true,
            onTick: CameraMotionHoverTick);
        pulse.AttachScheduler(
            tick =>
            {
                var compositor = global::Avalonia.Rendering.Composition.ElementComposition.GetElementVisual(this)?.Compositor;
                if (compositor == null)
                {
                    return false;
                }

                compositor.RequestCompositionUpdate(() => tick());
                return true;
            });

        return pulse;
    }

    private void CameraMotionHoverTick()
    {
        if (CanvasVm?.IsAnimating != true)
        {
            return;
        }

        if (!_pointerInsideCanvas)
        {
            return;
        }

        HandleHover(_lastHoverWorldX, _lastHoverWorldY);
    }

    /// <summary>
    ///     Primes the compositor dwell pulse while a publish is deferred. Idempotent — safe on every coalesced move.
    /// </summary>
    private void KickHoverQuietDeadlinePulse()
    {
        if (!CompositorActive)
        {
            return;
        }

        if (_hoverDwellPulse == null)
        {
            _hoverDwellPulse = CreateHoverDwellPulse();
        }

        _hoverDwellPulse.Kick();
    }

    private RecipePulse CreateHoverDwellPulse()
    {
        var pulse = new RecipePulse(
            isActive: _ => _hoverQuietDeadlineArmedAtTicks.HasValue,
            onTick: HoverQuietDeadlineTick);
        pulse.AttachScheduler(
            tick =>
            {
                var compositor = global::Avalonia.Rendering.Composition.ElementComposition.GetElementVisual(this)?.Compositor;
                if (compositor == null)
                {
                    return false;
                }

                compositor.RequestCompositionUpdate(() => tick());
                return true;
            });

        return pulse;
    }

    /// <summary>
    ///     Runs on every compositor frame while a hover dwell is pending. Publishes once
    ///     <see cref="HoverQuietPeriodPolicy" /> reports the quiet period as elapsed — no UI timers
    ///     on the dwell path.
    /// </summary>
    private void HoverQuietDeadlineTick()
    {
        // While the canvas animates, the deadline stays armed and the pulse keeps ticking;
        // publishing waits until animation stops.
        if (CanvasVm?.IsAnimating == true)
        {
            return;
        }

        if (!(_hoverQuietDeadlineArmedAtTicks is { } armedAt))
        {
            return;
        }

        var durationTicks = RenderClock.FromMilliseconds(45.0);
        if (!HoverQuietPeriodPolicy.HasElapsed(armedAt, RenderClock.NowTicks, durationTicks))
        {
            return;
        }

        // The deadline is cleared before the pointer check, so a pointer that left the canvas
        // still ends the pulse instead of keeping it live each frame.
        _hoverQuietDeadlineArmedAtTicks = null;
        if (!_pointerInsideCanvas)
        {
            return;
        }

        PublishHoverAfterQuietPeriod();
    }

    /// <summary>
    ///     Builds presentation-free recipes for <see cref="SendCompositedTransitionStart" />.
    /// </summary>
    /// <param name="entrances">Pending entrances from<see cref="TransitionDirectiveBus" />. Null on mutation tail pass.</param>
    private void BuildRecipes(
        IReadOnlyDictionary<Guid, Entrance> entrances,
        long now,
        List<TransitionRecipe> content,
        IReadOnlyList<GridIdentity> allItems,
        CurveKind curveKind = CurveKind.Ease)
    {
        foreach (var item in allItems)
        {
            if (item is not (WorkspaceScene or Elvoro.AppDomain.Workspace.Managers.Focus or Timestamp))
            {
                continue;
            }

            Entrance? entrance = entrances is not null && entrances.TryGetValue(item.Id, out var e) ? e : null;
            Rect previous = PreviousLayoutBoundsOf(item);

            // An unknown Timestamp starts from its next bounds instead of an empty rect.
            if (item is Timestamp && previous == default)
            { previous = item.NextBounds; }

            Rect next = item.NextBounds;

            // A Timestamp with no known bounds and no entrance would plan from next to next and
            // produce no recipe; it grows in from scale zero instead so it still appears.
            var plan = item is not Timestamp || PreviousLayoutBoundsOf(item) != default || entrance.HasValue
                ? TransitionPlanner.Plan(previous, next, entrance, curveKind)
                : TransitionPlanner.Plan(previous, next, Entrance.GrowIn(0.0), curveKind);

            // Delay and duration are converted to render-clock ticks, so a 280 ms plan with a 40
            // ms delay starts 40 ms after now and runs 280 ms from there.
            var start = now + RenderClock.FromMilliseconds(plan.DelayMs);
            var durationTicks = RenderClock.FromMilliseconds(plan.DurationMs);
            // Momentum carries only into spring curves; the velocity from the interrupted recipe
            // is projected onto the new From-to-To delta, and every other curve starts at rest.
            var velocity = plan.Curve == CurveKind.Spring
                && _interruptedVelocity.TryGetValue(item.Id, out var handoff)
                    ? MomentumHandoff.ProjectAlongDelta(handoff, plan.From, plan.To)
                    : 0d;

            // An item whose bounds are unchanged and that does not fade gets no recipe, so a
            // steady layout leaves no open transitions.
            if (plan.From != plan.To || plan.Fade)
            {
                // Set overwrites any open transition for this id, so a
                // pending Entrance popping into existence mid-flight cancels the
                // previous recipe and re-anchors from `From`.
                _recipeMirror.Set(TransitionRecipe.Create(
                    item.Id, plan.From, plan.To, plan.Fade, start, durationTicks, plan.Curve, velocity));
            }

            if (item is WorkspaceScene scene)
            {
                var contentPlan = BuildSceneContentPlan(scene, entrance, curveKind);
                if (contentPlan.From != contentPlan.To || contentPlan.Fade)
                {
                    content.Add(TransitionRecipe.Create(
                        item.Id, contentPlan.From, contentPlan.To, contentPlan.Fade, start, durationTicks, contentPlan.Curve, velocity));
                }
            }
            else if (item is Timestamp)
            {
                // Timestamps animate their header strip as content, derived from the same From and
                // To as the footprint, so header and body stay in step.
                if (plan.From != plan.To || plan.Fade)
                {
                    content.Add(TransitionRecipe.Create(
                        item.Id, TimestampHeaderRect(plan.From), TimestampHeaderRect(plan.To), plan.Fade, start, durationTicks, plan.Curve, velocity));
                }
            }
            else if (plan.From != plan.To || plan.Fade)
            {
                content.Add(TransitionRecipe.Create(
                    item.Id, plan.From, plan.To, plan.Fade, start, durationTicks, plan.Curve, velocity));
            }
        }
    }

    /// <summary>
    /// Bounds recorded at the last layout commit win over live bounds; an item not yet recorded
    /// falls back to its current Bounds.
    /// </summary>
    private Rect PreviousLayoutBoundsOf(GridIdentity item)
        => _knownLayoutBounds.TryGetValue(item.Id, out var known) ? known : item.Bounds;

    /// <summary>
    ///     Builds the presentation content plan without touching the presenter-owned
    ///     scene presentation. First reveal derives its source from
    ///     the actual scene content placement; records remain compositor-owned.
    /// </summary>
    private TransitionPlan BuildSceneContentPlan(WorkspaceScene scene, Entrance? entrance, CurveKind curveKind)
    {
        // The content target is always the next placement, whichever branch picks the source.
        var to = NextGeometryOf(scene).Content;
        if (entrance is { } directive)
        {
            return new TransitionPlan(
                SceneContentEntranceFrom(scene, directive, scene.NextBounds),
                to,
                directive.Fade,
                directive.DurationMs ?? 280.0,
                directive.DelayMs,
                curveKind);
        }

        if (_knownPlacementGeometry.TryGetValue(scene.Id.Value, out var previous))
        {
            // A known scene moves from its last content placement over 360 ms without fading.
            return new TransitionPlan(previous.Content, to, false, 360.0, 0.0, curveKind);
        }

        // First observed placement: records paint at runtime from placement,
        // while presentation content samples the canonical next placement.
        return scene.Bounds == default
            ? new TransitionPlan(ScenePlacementGeometry(scene, AnimMath.ScaleFromCenter(scene.NextBounds, 2.0)).Content, to, true, 280.0, 0.0, curveKind)
            : new TransitionPlan(ScenePlacementGeometry(scene, scene.Bounds).Content, to, false, 360.0, 0.0, curveKind);
    }

    private static Rect SceneContentEntranceFrom(WorkspaceScene scene, Entrance entrance, Rect targetFootprint)
    {
        var anchored = AnimMath.ScaleFromCenter(entrance.Anchor ?? targetFootprint, entrance.FromScale);
        // Without an anchor, or when the entrance neither fades nor scales, the source is laid out
        // as real scene content; otherwise the raw scaled anchor rect is used.
        return entrance.Anchor == null || (!entrance.Fade && entrance.FromScale == 1)
            ? ScenePlacementGeometry(scene, anchored).Content
            : anchored;
    }

    private bool HasGeometryChange(
        IReadOnlyDictionary<Guid, Entrance> entrances,
        IReadOnlyList<GridIdentity> allItems)
    {
        // Any pending entrance counts as a change even if no bounds moved, so entrances always
        // start.
        if (entrances is { Count: > 0 })
        {
            return true;
        }

        foreach (var item in allItems)
        {
            if (item is Timestamp timestamp && timestamp.Bounds != timestamp.NextBounds)
            {
                return true;
            }

            if (!TryNextGeometry(item, out var nextGeometry))
            {
                continue;
            }

            // A change is also reported when the open recipe targets a footprint other than the
            // next one, so an interrupted animation is redirected.
            if (!_knownPlacementGeometry.TryGetValue(item.Id, out var previousGeometry) ||
                nextGeometry.Footprint != previousGeometry.Footprint ||
                nextGeometry.Content != previousGeometry.Content ||
                nextGeometry.Footprint != _recipeMirror.TargetOr(item.Id, item.Bounds))
            {
                return true;
            }
        }

        // An item that has left since the last committed snapshot is a change too. Every synced
        // item is in that snapshot by now, so a smaller next set means one has gone.
        return _knownPlacementGeometry.Count != _nextPlacementGeometry.Count;
    }

    /// <summary>
    ///     Freezes every item with an open recipe at its recipe target, remembering its current
    ///     velocity for a momentum handoff into the next transition.
    /// </summary>
    private void SnapInterruptedItemsCompositor(long now, IReadOnlyList<GridIdentity> allItems)
    {
        // Velocities are rebuilt each interruption, so only items with a recipe open at this
        // moment can hand off momentum.
        _interruptedVelocity.Clear();
        foreach (var item in allItems)
        {
            if (!_recipeMirror.Contains(item.Id))
            {
                continue;
            }

            // Velocity is read before bounds are snapped, since it is sampled from the recipe
            // still open at now.
            _interruptedVelocity[item.Id] = MomentumHandoff.VelocityVectorFromMirror(_recipeMirror, item.Id, now);
            var target = _recipeMirror.TargetOr(item.Id, item.Bounds);
            item.Bounds = target;
            _knownLayoutBounds[item.Id] = target;
        }
    }

    internal void SettleTransitionsForTests()
    {
        if (Workspace == null)
        {
            return;
        }

        SnapInterruptedItemsCompositor(RenderClock.NowTicks, Workspace.GetAllItems().ToList());
        _recipeMirror.Clear();
        InvalidateVisual();
    }

    /// <summary>
    ///     Run at the top of a nested mutation tail pass. Items still covered by
    ///     <see cref="_recipeMirror" /> represent visual coordinates frozen by
    ///     <see cref="SnapInterruptedItemsCompositor" /> for one-shot timing reads during that tail
    ///     pass's<see cref="BuildRecipes" />. Committed bounds for those items were written forward in
    ///     the same interruption step and must NOT be overwritten here.
    /// </summary>
    private void CommitStaticBoundsAndLayoutSnapshot(IReadOnlyList<GridIdentity> allItems)
    {
        // The snapshot is rebuilt from scratch, so items gone from the workspace drop out of the
        // known bounds.
        _knownLayoutBounds.Clear();
        foreach (var item in allItems)
        {
            // Items still under a recipe keep their frozen bounds; overwriting them would break
            // timing reads in this tail pass.
            if (!_recipeMirror.Contains(item.Id))
            { item.Bounds = item.NextBounds; }

            if (item is WorkspaceScene or Elvoro.AppDomain.Workspace.Managers.Focus or Timestamp)
            { _knownLayoutBounds[item.Id] = item.NextBounds; }
        }
    }

    private void EnsureSnapshot()
    {
        if (_palette == null)
        {
            return;
        }

        // The font family comes from the content visual's typography — the palette no
        // longer carries it. Compare against the cached snapshot up front: every cache
        // miss invalidates the whole picture store, so rebuilding on a no-op re-key
        // must be free.
        var built = _palette.ToSnapshot();
        var family = _contentVisual?.TypographyFamily ?? built.FontFamily;
        // Only the font family is compared; a palette change alone does not rebuild here and is
        // handled by OnThemeChangedCompositor.
        if (_snapshot is not null && _snapshot.FontFamily == family)
        {
            return;
        }

        _snapshot = built with { FontFamily = family };
        _pictureStore.Invalidate();
    }

    /// <summary>
    ///     Called by the presenter when the palette changes theme. The compositor content cache
    ///     keys pictures by <see cref="WorkspacePaletteSnapshot" /> identity, so a replaced
    ///     snapshot reaches unchanged per-item visuals without changing their colour tuple.
    /// </summary>
    internal void OnThemeChangedCompositor()
    {
        if (_palette == null)
        {
            return;
        }

        // The snapshot is always replaced here even if the colours match, because pictures are
        // keyed by snapshot identity.
        _snapshot = _palette.ToSnapshot();
        _pictureStore.Invalidate();
        _contentVisual?.Send(new WorkspacePaletteMsg(_snapshot));
        if (Workspace != null)
        {
            // A workspace-changed pass resyncs every item against the new snapshot.
            NotifyWorkspaceChangedCompositor(null);
        }
    }

    private void SendCompositorHover()
    {
        if (!CompositorActive)
        {
            return;
        }

        // Gesture-scoped suppression: the presenter stops publishing while a gesture runs,
        // but the pointer can still be over an item — hover halo and popover must disappear
        // anyway, so the visual is cleared here every pointer event.
        var editableId = GestureScopedHoverSuppressed ? (Guid?)null : _hoveredItem?.Id;
        var connectId = GestureScopedHoverSuppressed ? (Guid?)null : _hoveredConnectionId?.Value;

        _contentVisual.Send(new HoverMsg(editableId, connectId));
        // A hovered item gets the effect on its own id; a hovered connection alone gets the effect
        // with no item ids, and no hover clears the channel.
        _contentVisual.Send(new ItemEffectsMsg("hover",
            editableId is null && connectId is null ? null : HoverEffectSpec(),
            editableId is { } id ? [id]
            : connectId is { } cid ? NoEffectIds
            : null));
    }

    private void SendSelectionEffects()
    {
        if (!CompositorActive)
        {
            return;
        }

        // With nothing selected and no keyboard focus, the channel is cleared with one message
        // rather than an empty list.
        if (_selectedSceneIds.Count == 0 && _selectedFocusIds.Count == 0 && _selectedTimestampIds.Count == 0 &&
            _keyboardFocusedSceneId is null)
        {
            _contentVisual.Send(new ItemEffectsMsg("selection", null, null));
            return;
        }

        _selectionBuffer.Clear();
        foreach (var sceneId in _selectedSceneIds)
        {
            _selectionBuffer.Add(sceneId.Value);
        }

        foreach (var focusId in _selectedFocusIds)
        {
            _selectionBuffer.Add(focusId.Value);
        }

        foreach (var timestampId in _selectedTimestampIds)
        {
            _selectionBuffer.Add(timestampId.Value);
        }

        // The keyboard-focus scene has no parallel id set — it rides the selection channel,
        // merged here with its own guard so the channel's replace-wins atomicity holds.
        if (_keyboardFocusedSceneId is { } focusedId && !_selectionBuffer.Contains(focusedId.Value))
        {
            _selectionBuffer.Add(focusedId.Value);
        }

        // A fresh list is sent each time because the buffer is reused and cleared on the next
        // call.
        _contentVisual.Send(new ItemEffectsMsg(
            "selection", SelectionEffectSpec(), new List<Guid>(_selectionBuffer)));
    }

    private void SendTraceEffects()
    {
        if (!CompositorActive)
        {
            return;
        }

        _traceFocusBuffer.Clear();
        _traceSceneBuffer.Clear();
        if (_altHoveredIds.Count > 0 && Workspace != null)
        {
            // Split by kind: a Focus glows its outline; a Scene is tinted
            // wholesale. Connections are focus endpoints, not ids here.
            foreach (var id in _altHoveredIds)
            {
                // Any id not registered as a Focus is treated as a scene.
                if (_focusesById.ContainsKey(id))
                {
                    _traceFocusBuffer.Add(id);
                }
                else
                {
                    _traceSceneBuffer.Add(id);
                }
            }
        }

        if (_traceFocusBuffer.Count == 0 || AltHoverStyle?.ColorOverlay is not { } traceOutlineOverlay)
        {
            _contentVisual.Send(new ItemEffectsMsg("trace-outline", null, null));
        }
        else
        {
            // The outline is drawn fully opaque, keeping only the overlay's RGB; the tint keeps
            // the overlay's alpha.
            var opaqueOutline = global::Avalonia.Media.Color.FromArgb(
                255, traceOutlineOverlay.R, traceOutlineOverlay.G, traceOutlineOverlay.B);
            var outline = new ItemEffectSpec(BorderColor: RgbaColorAdapter.ToRgbaColor(opaqueOutline), BorderWidth: 2, CornerRadius: 4);
            _contentVisual.Send(new ItemEffectsMsg(
                "trace-outline",
                outline,
                new List<Guid>(_traceFocusBuffer)));
        }

        if (_traceSceneBuffer.Count == 0 || AltHoverStyle?.ColorOverlay is not { } traceTintOverlay)
        {
            _contentVisual.Send(new ItemEffectsMsg("trace-tint", null, null));
        }
        else
        {
            var tint = new ItemEffectSpec(Overlay: RgbaColorAdapter.ToRgbaColor(traceTintOverlay));
            _contentVisual.Send(new ItemEffectsMsg(
                "trace-tint",
                tint,
                new List<Guid>(_traceSceneBuffer)));
        }
    }

    private void SendDragEffect(params Guid[] itemIds)
    {
        if (!CompositorActive)
        {
            return;
        }

        _dragEffectBuffer.Clear();
        _dragEffectBuffer.AddRange(itemIds);
        // Called with no ids, this clears the drag effect.
        if (_dragEffectBuffer.Count == 0)
        {
            _contentVisual.Send(new ItemEffectsMsg("drag", null, null));
            return;
        }

        var style = HoverStyle;
        // The spec is cached per style instance; a new HoverStyle object rebuilds it, while a
        // mutated one in place does not.
        if (_dragEffectSpec is null || !ReferenceEquals(_dragEffectSource, style))
        {
            _dragEffectSpec = WorkspaceEffectSpecs.Drag(RgbaColorAdapter.ToRgbaColor(style.BorderColor));
            _dragEffectSource = style;
        }

        _contentVisual.Send(new ItemEffectsMsg(
            "drag", _dragEffectSpec, new List<Guid>(_dragEffectBuffer)));
    }

    private ItemEffectSpec HoverEffectSpec()
    {
        var style = HoverStyle;
        if (_hoverEffectSpec is null || !ReferenceEquals(_hoverEffectSource, style))
        {
            _hoverEffectSpec = new ItemEffectSpec(
                ItemOpacity: 1,
                BorderColor: RgbaColorAdapter.ToRgbaColor(style.ShowBorder ? style.BorderColor : null),
                BorderWidth: style.BorderWidth,
                CornerRadius: style.CornerRadius,
                GlowColor: RgbaColorAdapter.ToRgbaColor(style.ShowShadow ? style.ShadowColor : null),
                GlowBlur: style.ShadowBlur,
                GlowSpread: style.ShadowSpread,
                FadeInMs: style.FadeDurationMs);
            _hoverEffectSource = style;
        }

        return _hoverEffectSpec;
    }

    private ItemEffectSpec SelectionEffectSpec()
    {
        var style = HoverStyle;
        if (_selectionEffectSpec is null || !ReferenceEquals(_selectionEffectSource, style))
        {
            _selectionEffectSpec = WorkspaceEffectSpecs.Selection(RgbaColorAdapter.ToRgbaColor(style.BorderColor));
            _selectionEffectSource = style;
        }

        return _selectionEffectSpec;
    }

    /// <summary>
    ///     Whether each scene's header shows the word count of its outline.
    /// </summary>
    public bool ShowWorkspaceWordCounts { get; set; }

    private ItemPictureStore.SyncResult SyncScene(WorkspaceScene scene)
    {
        var geometry = ScenePlacementGeometry(scene, scene.NextBounds);
        // Next geometry is recorded per scene so later transition plans can take their content
        // target from it.
        _nextPlacementGeometry[scene.Id.Value] = geometry;
        var visual = WorkspaceVisualBuilder.Scene(
            scene.Id.Value,
            geometry,
            scene.Scene.Data.Title,
            scene.Scene.Data.Summary,
            FormatWordCount(CachedWordCount(scene.Scene.Data)),
            scene.Scene.Color.BodyColor,
            scene.Scene.Color.Highlight,
            scene.Scene.Data.OnScreen,
            _snapshot,
            IsSceneDataBinned(scene));
        return _pictureStore.Sync(visual, _snapshot.FontFamily);
    }

    /// <summary>The Compositor-visible binned state for cached record materials.</summary>
    internal bool IsSceneDataBinned(WorkspaceScene scene)
        => _binnedSceneDataIds.Contains(scene.Scene.Data.Id.Value);
}
