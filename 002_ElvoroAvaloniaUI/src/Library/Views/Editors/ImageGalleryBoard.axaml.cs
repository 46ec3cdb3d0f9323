/*
 * Displays gallery image rows in a filmstrip list beside a larger viewer, and turns clicks,
 * context menus, the Delete key and double-taps into calls on the IImageGalleryEditor held in
 * DataContext. The constructor wires every handler. Any change of data context, visual-tree
 * attachment or filmstrip items source queues a deferred pick of the first row. Removals always
 * pass the asset ids of the chosen rows to RemoveImages. ShowSectionHeader decides where the add
 * button and the body content sit, and the add label's visibility also depends on the control's
 * width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.Views.Editors
{
    public partial class ImageGalleryBoard : UserControl
    {
        /// <summary>
        /// Width limit for the add label when the section header is off: at width 300 the label
        /// hides, at 340 or more it shows.
        /// </summary>
        private const double NarrowWidthThreshold = 340;

        public static readonly StyledProperty<string> TitleProperty =
            AvaloniaProperty.Register<ImageGalleryBoard, string>(nameof(Title), "IMAGES");

        public static readonly StyledProperty<bool> ShowSectionHeaderProperty =
            AvaloniaProperty.Register<ImageGalleryBoard, bool>(nameof(ShowSectionHeader), true);

        public static readonly StyledProperty<string> DescriptionProperty =
            AvaloniaProperty.Register<ImageGalleryBoard, string>(nameof(Description), string.Empty);

        public static readonly StyledProperty<bool> IsPreviewVisibleProperty =
            AvaloniaProperty.Register<ImageGalleryBoard, bool>(nameof(IsPreviewVisible), true);

        /// <summary>
        /// Set on the first IImageGalleryEditor data context, so later data context changes never
        /// reset the viewer's expanded state.
        /// </summary>
        private bool _initialDisclosureApplied;

        public bool ShowSectionHeader
        {
            get => GetValue(ShowSectionHeaderProperty);
            set => SetValue(ShowSectionHeaderProperty, value);
        }

        public string Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Description
        {
            get => GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public bool IsPreviewVisible
        {
            get => GetValue(IsPreviewVisibleProperty);
            set => SetValue(IsPreviewVisibleProperty, value);
        }

        public ImageGalleryBoard()
        {
            InitializeComponent();
            // Called here because OnPropertyChanged only runs on a change, and the default value
            // of ShowSectionHeader would otherwise never be applied.
            ApplySectionHeaderPresentation();

            // Tunnel routing lets the board see a press before the filmstrip does its own
            // selection handling.
            AddHandler(PointerPressedEvent, OnBoardPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
            PartFilmstrip.ContextRequested += OnFilmstripContextRequested;
            PartFilmstrip.KeyDown += OnFilmstripKeyDown;
            PartViewer.ContextRequested += OnHeroContextRequested;
            PartHeroImage.DoubleTapped += OnHeroDoubleTapped;
            DataContextChanged += (_, _) =>
            {
                QueueInitialSelection();
                ApplyInitialDisclosureStateOnce();
            };
            AttachedToVisualTree += (_, _) => QueueInitialSelection();
            PartFilmstrip.PropertyChanged += (_, args) =>
            {
                // A replaced items source may leave nothing selected, so the first-row pick is
                // queued again.
                if (args.Property == ItemsControl.ItemsSourceProperty)
                    QueueInitialSelection();
            };
        }

        /// <summary>
        /// A plain left press on a row that is already part of a multi-selection narrows the
        /// selection to that row. For example, with A, B and C selected, pressing B leaves only B.
        /// A right press on a row is marked handled so the multi-selection survives for the context
        /// menu.
        /// </summary>
        private void OnBoardPointerPressed(object? sender, PointerPressedEventArgs args)
        {
            var clickedRow = VisualTreeSearch.FindAncestorDataContext<GalleryImageRowVm>(args.Source);
            if (clickedRow is null) return;

            var point = args.GetCurrentPoint(PartFilmstrip);
            if (point.Properties.IsRightButtonPressed)
            {
                args.Handled = true;
                return;
            }

            if (!point.Properties.IsLeftButtonPressed) return;
            if (args.KeyModifiers.HasFlag(KeyModifiers.Control) ||
                args.KeyModifiers.HasFlag(KeyModifiers.Shift) ||
                args.KeyModifiers.HasFlag(KeyModifiers.Meta))
                return;

            var selected = SelectedRows();
            // Pressing a row outside the selection, or with at most one row selected, is left to
            // the filmstrip.
            if (selected.Count <= 1 || selected.All(row => row.Id != clickedRow.Id)) return;

            PartFilmstrip.SelectedItems?.Clear();
            PartFilmstrip.SelectedItems?.Add(clickedRow);
        }

        private void QueueInitialSelection()
        {
            // Loaded priority defers the check until items are in place. It only sets index 0 when
            // items exist and nothing is selected, so a user's existing choice is kept.
            Dispatcher.UIThread.Post(() =>
            {
                if (PartFilmstrip.ItemCount > 0 && PartFilmstrip.SelectedIndex < 0)
                    PartFilmstrip.SelectedIndex = 0;
            }, DispatcherPriority.Loaded);
        }

        private void ApplyInitialDisclosureStateOnce()
        {
            if (_initialDisclosureApplied) return;
            // The flag stays unset when the context is not a gallery, so a later gallery context
            // can still apply the state.
            if (DataContext is not IImageGalleryEditor gallery) return;

            _initialDisclosureApplied = true;
            // The viewer starts expanded only if the gallery has images at that moment.
            PartViewerDisclosure.IsExpanded = gallery.HasImages;
        }

        private void OnFilmstripContextRequested(object? sender, ContextRequestedEventArgs args)
        {
            var clickedRow = VisualTreeSearch.FindAncestorDataContext<GalleryImageRowVm>(args.Source);
            if (clickedRow is null) return;

            var selected = SelectedRows();
            // A right-click inside a multi-selection acts on all selected rows. Otherwise it acts
            // on the clicked row alone, and the selection is not changed.
            var rows = selected.Count > 1 && selected.Any(row => row.Id == clickedRow.Id)
                ? selected
                : new[] { clickedRow };
            if (ShowRemoveMenu(rows))
                args.Handled = true;
        }

        private void OnHeroContextRequested(object? sender, ContextRequestedEventArgs args)
        {
            var selected = SelectedRows();
            // If SelectedItems gives no rows, the single SelectedItem is used instead.
            if (selected.Count == 0 && PartFilmstrip.SelectedItem is GalleryImageRowVm row)
                selected = new[] { row };
            if (ShowRemoveMenu(selected))
                args.Handled = true;
        }

        private void OnFilmstripKeyDown(object? sender, KeyEventArgs args)
        {
            if (args.Key != Key.Delete) return;
            if (DataContext is not IImageGalleryEditor gallery) return;

            var selected = SelectedRows();
            if (selected.Count == 0) return;

            // Delete removes every selected row's asset at once, without showing a menu.
            gallery.RemoveImages(selected.Select(row => row.AssetId).ToList());
            args.Handled = true;
        }

        /// <summary>
        /// Items that are not GalleryImageRowVm are dropped. A null SelectedItems gives an empty
        /// list.
        /// </summary>
        private IReadOnlyList<GalleryImageRowVm> SelectedRows()
            => PartFilmstrip.SelectedItems?.OfType<GalleryImageRowVm>().ToList()
               ?? new List<GalleryImageRowVm>();

        private bool ShowRemoveMenu(IReadOnlyList<GalleryImageRowVm> rows)
        {
            if (rows.Count == 0 || DataContext is not IImageGalleryEditor gallery) return false;

            // Asset ids are made distinct so the count in the header matches the ids removed. For
            // example, two rows sharing one asset read "Remove image".
            var imageIds = rows.Select(row => row.AssetId).Distinct().ToList();
            var header = imageIds.Count == 1 ? "Remove image" : $"Remove {imageIds.Count} images";
            // The menu is anchored to the drop target. The result is true only when Show returns a
            // flyout, and that decides whether callers mark the event handled.
            return ContextFlyouts.Show(PartImageDropTarget, [ContextFlyouts.Item(header, () => gallery.RemoveImages(imageIds))]) is not null;
        }

        private void OnHeroDoubleTapped(object? sender, TappedEventArgs args)
        {
            // Marked handled before the popout opens so the double-tap is not processed further.
            args.Handled = true;
            OpenSelectedLarge();
        }

        private void OpenSelectedLarge()
        {
            // Only thumbnails with ImagePopout enabled are collected; the selected thumbnail is
            // taken from its own container because realized thumbnails can number fewer than the items.
            var selectedIndex = PartFilmstrip.SelectedIndex;
            if (selectedIndex < 0) return;
            var images = PartFilmstrip.GetVisualDescendants()
                .OfType<Image>()
                .Where(ImagePopout.GetEnabled)
                .ToList();
            var selectedImage = PartFilmstrip.ContainerFromIndex(selectedIndex)?
                .GetVisualDescendants()
                .OfType<Image>()
                .FirstOrDefault(ImagePopout.GetEnabled);
            // Both the collected images and the selected one must exist before the popout is
            // shown.
            if (images.Count == 0 || selectedImage is null) return;

            ImagePopoutWindow.Show(selectedImage, images);
        }

        /// <summary>
        /// With a header, the add button moves to the root grid's top-right and the body goes into
        /// the disclosure. Without one, the button goes into the header row's third column and the
        /// body into the headerless host. The Contains checks stop repeated calls from adding the
        /// button twice.
        /// </summary>
        private void ApplySectionHeaderPresentation()
        {
            if (ShowSectionHeader)
            {
                PartHeaderRow.Children.Remove(PartHeaderAdd);
                if (!PartRootGrid.Children.Contains(PartHeaderAdd))
                    PartRootGrid.Children.Add(PartHeaderAdd);
                PartHeaderAdd.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                PartHeaderAdd.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                PartHeaderAdd.Margin = new Thickness(0);

                if (PartHeaderlessHost.Content is Control headerlessBody)
                {
                    // The body is detached from one host before it is assigned to the other, so it
                    // has only one parent at a time.
                    PartHeaderlessHost.Content = null;
                    PartViewerDisclosure.Content = headerlessBody;
                }

                return;
            }

            PartRootGrid.Children.Remove(PartHeaderAdd);
            if (!PartHeaderRow.Children.Contains(PartHeaderAdd))
                PartHeaderRow.Children.Add(PartHeaderAdd);

            Grid.SetColumn(PartHeaderAdd, 2);
            PartHeaderAdd.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            PartHeaderAdd.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            PartHeaderAdd.Margin = new Thickness(0);

            // If the disclosure holds no control, the body stays where it is.
            if (PartViewerDisclosure.Content is not Control disclosureBody) return;

            PartViewerDisclosure.Content = null;
            PartHeaderlessHost.Content = disclosureBody;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == ShowSectionHeaderProperty)
            {
                ApplySectionHeaderPresentation();
                UpdateHeaderAddLabelVisibility();
            }
            else if (change.Property == BoundsProperty)
            {
                UpdateHeaderAddLabelVisibility();
            }
        }

        private void UpdateHeaderAddLabelVisibility()
            => PartHeaderAddLabel.IsVisible = ShowSectionHeader || Bounds.Width >= NarrowWidthThreshold;
    }
}
