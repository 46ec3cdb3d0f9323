using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Shared.Picker;

/// <summary>
/// Hierarchical entity picker. Lists Account at the top, with each
/// configured child type (Project / Scene / Character) nested under
/// it. Tri-state checkboxes drive selection.
/// </summary>
public partial class EntityPickerControl : UserControl
{
    private readonly EntityPicker _picker;
    private bool _collapsedInitialised;

    /// <summary>The underlying EntityPicker instance.</summary>
    public EntityPicker Picker => _picker;

    /// <summary>Convenience setter: replaces the picker's current selection.</summary>
    public void SetSelection(IEnumerable<EntityRef>? refs) => _picker.SetSelection(refs);

    /// <summary>Forwards to the underlying picker. Null clears the filter.</summary>
    public void SetAppDomain(AppDomainSvc? domain) => _picker.SetAppDomain(domain);

    /// <summary>True when the picker has at least one entity selected.</summary>
    public bool HasSelection => _picker.HasSelection;

    /// <summary>
    /// Host wires "Send checked files to tab X..." with a delegate that opens
    /// the host's tree picker and dispatches the resulting files. Used when
    /// this picker instance is hosting a drop on its own list. (Picker
    /// children of tabs delegate up to the tab instead.)
    /// </summary>
    public Func<IReadOnlyList<string>, Task>? SendFilesToTab { get; set; }

    public EntityPickerControl()
    {
        InitializeComponent();
        _picker = new EntityPicker();
        // The picker is the DataContext, which is what the ReflectionBinding paths in each section
        // resolve against.
        DataContext = _picker;
        // Pull the sidecar last-selection (written by the shell on Apply)
        // so a newly-mounted tab picker shows the last shell-Apply even if
        // its own state file is empty. No host callback needed - the
        // sidecar is canonical for "tab pickers mirror the shell's Apply",
        // and picker.Reinitialize itself wins if it has a state.json entry
        // (user's deliberate manual override).
        _picker.LoadInitialSelection(TabSidecar.GetLastSelection());
        // Hydrate from clipboard whenever the picker reinitializes (e.g. the user
        // loads a new folder group and the picker's selection resets).
        PickerSelectionBins.SubscribeToPicker(_picker);
    }

    /// <summary>
    /// Hosts (notably the root tab strip) call this once the picker is part of
    /// a stable visual subtree. Constructors run during XAML deserialization,
    /// before our control is fully wired into the visual tree - at that point
    /// every LogicalChild walk in EntityPicker just recurses to nothing because
    /// nothing is parented yet. TabArea's visual-attach OnAttachedToVisualTree
    /// can fire BEFORE the AXAML-deserialization parenting completes, so we
    /// can't rely on the inner OnAttachedToVisualTree here either; the host
    /// calls this once it knows the picker is live.
    /// </summary>
    public void InitializeFromSidecar()
    {
        _picker.InitializeFromSidecar();
    }

    /// <summary>
    /// Wired to the picker's CheckAllCommand / UncheckAllCommand. Applies the same
    /// state to every checkbox-visible item (Projects, Scenes, Characters, Items)
    /// and flips IsExpanded=true on the same set so the user SEES the effect
    /// without having to click each section's arrow.
    /// </summary>
    private void OnBulkCheckChanged(bool check)
    {
        // The header entity's checked state is set first, then each bin is set explicitly as well,
        // so every bin ends in the requested state whatever the header's own cascade does.
        if (_picker.HeaderEntity != null)
            _picker.HeaderEntity.SetChecked(check);
        // Null HeaderEntity gives an empty sequence, so no section is touched and nothing throws.
        // Only direct PickerNodeViewModel children are visited, and each is expanded before its
        // state is set.
        foreach (var bin in _picker.HeaderEntity?.Children.OfType<PickerNodeViewModel>() ?? System.Linq.Enumerable.Empty<PickerNodeViewModel>())
        {
            // Expanding before checking makes the change visible without the user opening each
            // section.
            bin.IsExpanded = true;
            bin.SetChecked(check);
        }
    }


    // ---------- hierarchy section ----------

    /// <summary>
    /// Builds one hierarchy section: an expanded Expander whose header carries
    /// the header entity's tri-state checkbox, a folder icon with a dot shown
    /// while only some items inside are selected, and the type name. The body
    /// lists the section's children.
    /// </summary>
    private static Expander BuildHierarchySection()
    {
        var section = new Expander
        {
            IsExpanded = true,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 0, 2),
        };
        section.Classes.Add("section");

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,14,*"),
            ColumnSpacing = 6,
        };
        header.Classes.Add("hierarchy-header");

        var headerCheck = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
        };
        Grid.SetColumn(headerCheck, 0);
        // Two-way, so clicking the header writes back to the header entity; the bound property is
        // nullable, which lets the box show the partial state.
        headerCheck.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("HeaderEntity.IsChecked") { Mode = BindingMode.TwoWay });
        headerCheck.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("HeaderEntity.IsEnabled"));
        // With no header entity the checkbox and icon are hidden, and the binding paths through
        // HeaderEntity resolve to nothing.
        headerCheck.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HeaderEntity") { Converter = ObjectConverters.IsNotNull });
        header.Children.Add(headerCheck);

        var iconHost = new Panel
        {
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(iconHost, 1);
        iconHost.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HeaderEntity") { Converter = ObjectConverters.IsNotNull });

        var icon = new PhosphorIcon
        {
            Width = 14,
            Height = 14,
        };
        icon.Classes.Add("entity-icon");
        // The icon and the dot's fill follow resource lookups, so they update when the resource
        // changes, for example on a theme switch.
        icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable("IconFolder"));
        iconHost.Children.Add(icon);

        var partialDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        partialDot.Bind(Shape.FillProperty, partialDot.GetResourceObservable("AccentFillColorDefaultBrush"));
        // The dot shows exactly when the header entity is indeterminate, alongside the checkbox's
        // own partial state.
        partialDot.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HeaderEntity.IsIndeterminate"));
        ToolTip.SetTip(partialDot, "Some items inside are selected");
        iconHost.Children.Add(partialDot);
        header.Children.Add(iconHost);

        var typeName = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.PathSegmentEllipsis,
        };
        Grid.SetColumn(typeName, 2);
        typeName.Bind(TextBlock.TextProperty, new ReflectionBinding("TypeName"));
        typeName.Bind(ToolTip.TipProperty, new ReflectionBinding("TypeName"));
        header.Children.Add(typeName);

        section.Header = header;

        var children = new ItemsControl();
        children.Classes.Add("hierarchy-children");
        children.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Children"));
        section.Content = children;

        return section;
    }


    // ---------- file drag-drop ----------

    /// <summary>Indirection for clipboard access; see PickerDragDropHook.IClipboardFacade. Tests swap in a fake.</summary>
    private PickerDragDropHook? _dragHook;

    private void EnsureDragHook()
    {
        // Built lazily on the first file drag and reused afterwards. Each callback looks the node
        // up again from (eid, cid) at call time, so it acts on the current tree rather than on
        // nodes captured when the hook was made.
        _dragHook ??= new PickerDragDropHook(
            this,
            hasLane: (eid, cid) =>
            {
                var node = _picker.FindEntity(eid, cid);
                // False both when no node matches and when the node has no lane for this
                // character; the null-propagated Any is compared with true so a missing node never
                // counts as a lane.
                return node?.Lanes.Any(l => l.CharacterId == cid) == true;
            },
            toggleLane: (eid, cid) =>
            {
                var node = _picker.FindEntity(eid, cid);
                var lane = node?.Lanes.FirstOrDefault(l => l.CharacterId == cid);
                // A drop toggles the lane rather than setting it, so dropping twice on the same
                // lane returns it to its first state. A missing node or lane is ignored.
                if (lane != null) lane.IsChecked = !lane.IsChecked;
            },
            addFilesToNode: (eid, cid, files) =>
            {
                var node = _picker.FindEntity(eid, cid);
                // Nodes without a hosted-files list quietly drop the files; the picker root is
                // passed along with them.
                if (node?.HostedFilesHost != null)
                    node.HostedFilesHost.AddFiles(files, _picker.Root);
            });
    }

    /// <summary>
    /// Drag arrived from the OS file manager. Resolve which child node got
    /// it (HostedFilesList at any depth, or a Lane button) and stash the
    /// paths on PickerDragDrop for the drop phase. Offers a copy when the
    /// drop is wearable (this picker has at least one CharacterLane node
    /// holding the drop point).
    /// </summary>
    private void OnPickerDragOver(object? sender, DragEventArgs e)
    {
        // Only file drops are accepted; any other payload is refused before the hook is built.
        if (!e.Data.Contains(DataFormats.Files))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        EnsureDragHook();
        var srcCtrl = _dragHook!.ResolveTarget(e);
        // Copy is offered only when a target control is resolved and the hook accepts the data for
        // it; every other case clears the effect to None, so a prior Copy never carries over.
        if (srcCtrl != null && _dragHook.Process(srcCtrl, _picker.Root, e.Data))
        {
            e.DragEffects = DragDropEffects.Copy;
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }
    }
}
