/*
 * Builds Avalonia resource dictionaries for four resource sources, each named by an avares URI.
 * Each source has a Populate method that fills a dictionary the caller supplies, and a Build
 * method that creates a new dictionary, passes it to Populate and returns it. PopulateIcons adds
 * plain string pairs right away, mapping an Icon-prefixed key to an icon name. The tag-read and
 * shared-control methods register deferred entries, whose value a builder function produces only
 * when the entry is looked up, and the analytics method adds nothing. Every Populate method sets
 * up a XamlIlContext bound to the target dictionary and completes its name scope as its last step.
 */
namespace CompiledAvaloniaXaml
{
    public partial class AvaloniaResources {
        /// <summary>
        /// Fills rootInstance in place, so any entries already there stay and the icon entries join
        /// them. Every key goes in through IDictionary.Add, which by its contract rejects a key
        /// that is already present. So running this twice on the same dictionary, or on one that
        /// already holds a key such as IconUndo, throws instead of overwriting.
        /// </summary>
        public static void PopulateIcons(System.IServiceProvider serviceProvider, Avalonia.Controls.ResourceDictionary rootInstance) {
            // The context ties together the service provider, this source's namespace info and its
            // avares URI. In this method it is used only for the name-scope completion at the end,
            // since the string entries are stored directly.
            var context = new XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>(serviceProvider, new object[]{(IconsNamespaceInfo.Singleton)}, @"avares://Elvoro.AvaloniaUI/Themes/Icons.axaml"){
                // RootObject and IntermediateRoot both point at the dictionary being filled, so
                // the context refers to the caller's own instance.
                RootObject = rootInstance,
                IntermediateRoot = rootInstance
            };
            // Alias for rootInstance that the Add calls below go through; it is the same
            // reference.
            var dictionary = rootInstance;
            {
                // The static type already matches, so this cast yields null only when rootInstance
                // itself is null. In that case pre-sizing is skipped, but the first Add then
                // throws a NullReferenceException on the null dictionary.
                var target = dictionary as global::Avalonia.Controls.ResourceDictionary;
                if (target != null)
                {
                    #pragma warning disable 618
                    target.EnsureCapacity(target.Count + 105);
                    #pragma warning restore 618
                }
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconUndo"), (object)((string)@"arrow-u-up-left"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconRedo"), (object)((string)@"arrow-u-up-right"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconSave"), (object)((string)@"floppy-disk"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconOpen"), (object)((string)@"folder-open"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconNewFile"), (object)((string)@"file-plus"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconSettings"), (object)((string)@"gear-six"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconFocusMode"), (object)((string)@"pen-nib"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconLicenseKey"), (object)((string)@"key"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconExportWord"), (object)((string)@"file-doc"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconExportScreenplay"), (object)((string)@"film-slate"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconExportWebsite"), (object)((string)@"globe"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconExportViewer"), (object)((string)@"browser"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconCopyText"), (object)((string)@"clipboard-text"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconZoomIn"), (object)((string)@"magnifying-glass-plus"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconZoomOut"), (object)((string)@"magnifying-glass-minus"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconZoomReset"), (object)((string)@"arrows-out"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconArrowLeft"), (object)((string)@"arrow-left"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconArrowRight"), (object)((string)@"arrow-right"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconChevronLeft"), (object)((string)@"caret-left"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconChevronRight"), (object)((string)@"caret-right"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconCaretRight"), (object)((string)@"caret-right"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconCaretDown"), (object)((string)@"caret-down"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconPrevious"), (object)((string)@"skip-back"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconNext"), (object)((string)@"skip-forward"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconOpenView"), (object)((string)@"caret-circle-right"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconConnect"), (object)((string)@"link"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconBrokenLink"), (object)((string)@"link-break"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconMerge"), (object)((string)@"git-merge"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconSwap"), (object)((string)@"swap"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconStretchH"), (object)((string)@"arrows-out-line-horizontal"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconReset"), (object)((string)@"arrow-clockwise"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconAdd"), (object)((string)@"plus"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconRename"), (object)((string)@"pencil-simple"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconAddScene"), (object)((string)@"note-pencil"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconScene"), (object)((string)@"note"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconTagEntity"), (object)((string)@"tag"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconPotential"), (object)((string)@"lightbulb"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconOutcome"), (object)((string)@"check-circle"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconFrame"), (object)((string)@"rectangle"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconLabel"), (object)((string)@"text-t"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconDelete"), (object)((string)@"trash"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconMetric"), (object)((string)@"gauge"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconMapPin"), (object)((string)@"map-pin"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconLocation"), (object)((string)@"map-pin"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconTrackTarget"), (object)((string)@"crosshair"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconImage"), (object)((string)@"image"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconPlay"), (object)((string)@"play"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconPause"), (object)((string)@"pause"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconPalette"), (object)((string)@"palette"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconFolder"), (object)((string)@"folder"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconDocument"), (object)((string)@"file-text"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconVersionPool"), (object)((string)@"files"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconLibrary"), (object)((string)@"book"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconBackgroundNote"), (object)((string)@"notebook"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconStoryWorkspace"), (object)((string)@"git-branch"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconBackgroundWorkspace"), (object)((string)@"notebook"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconRecycle"), (object)((string)@"recycle"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconCollapseAll"), (object)((string)@"caret-up"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconExpandAll"), (object)((string)@"caret-down"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconUndock"), (object)((string)@"arrow-square-out"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconRedock"), (object)((string)@"arrow-square-in"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconDismiss"), (object)((string)@"x"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconClose"), (object)((string)@"x"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconFilter"), (object)((string)@"funnel"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconDisplayOptions"), (object)((string)@"sliders-horizontal"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconBulletList"), (object)((string)@"list-bullets"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconSearch"), (object)((string)@"magnifying-glass"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconListBullets"), (object)((string)@"list-bullets"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconListNumbers"), (object)((string)@"list-numbers"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconCheck"), (object)((string)@"check"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconWarning"), (object)((string)@"warning"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconInfo"), (object)((string)@"info"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconMore"), (object)((string)@"dots-three"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconFire"), (object)((string)@"fire"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconIgnore"), (object)((string)@"prohibit"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconMute"), (object)((string)@"bell-slash"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconRestore"), (object)((string)@"arrow-counter-clockwise"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconPlant"), (object)((string)@"flag"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconReveal"), (object)((string)@"binoculars"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconPayoff"), (object)((string)@"flag-checkered"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconMisdirect"), (object)((string)@"signpost"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconNone"), (object)((string)@"circle-dashed"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconOnScreen"), (object)((string)@"eye"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconOffScreen"), (object)((string)@"eye-slash"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconShown"), (object)((string)@"eye"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconHidden"), (object)((string)@"eye-slash"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconAlignLeft"), (object)((string)@"text-align-left"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconAlignCenter"), (object)((string)@"text-align-center"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconAlignRight"), (object)((string)@"text-align-right"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconAlignJustify"), (object)((string)@"text-align-justify"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconHighlight"), (object)((string)@"highlighter"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconFirstLineIndent"), (object)((string)@"text-indent"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconTypewriter"), (object)((string)@"keyboard"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconSnapshots"), (object)((string)@"camera"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconWrite"), (object)((string)@"pen"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconFullscreen"), (object)((string)@"corners-out"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconSidePanel"), (object)((string)@"sidebar-simple"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconPlan"), (object)((string)@"notepad"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconSplitView"), (object)((string)@"square-half"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconBeats"), (object)((string)@"list-checks"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconComments"), (object)((string)@"chat-text"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconReference"), (object)((string)@"book-open-text"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconTimeline"), (object)((string)@"git-branch"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconLayer"), (object)((string)@"stack"));
                ((global::System.Collections.Generic.IDictionary<object, object>)(dictionary)).@Add((object)((string)@"IconReaderFeedback"), (object)((string)@"users-three"));
            }
            // Marks the context's name scope complete as the final step; nothing in this method
            // registers a name in it.
            context.AvaloniaNameScope.Complete();
        }
        /// <summary>
        /// Entry point for callers that want a fresh icon dictionary. Because PopulateIcons runs on
        /// a new, empty dictionary, the Add calls never meet an existing key, and the result holds
        /// exactly the 105 icon entries.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary BuildIcons(System.IServiceProvider serviceProvider) {
            var rootInstance = new Avalonia.Controls.ResourceDictionary();
            AvaloniaResources.PopulateIcons(serviceProvider, rootInstance);
            return rootInstance;
        }
        /// <summary>
        /// Registers eight deferred entries instead of concrete objects. Each entry keeps a factory
        /// that runs one XamlClosure_80 builder later, when its key is looked up, so no control or
        /// template is created while the dictionary is filled. The method is unsafe because each
        /// builder is passed as a function pointer converted to nint.
        /// </summary>
        public static unsafe void PopulateTagReadControls(System.IServiceProvider serviceProvider, Avalonia.Controls.ResourceDictionary rootInstance) {
            // This context is also handed to every deferred factory below. That is how the later
            // builds get the service provider, namespace info and avares URI given here.
            var context = new XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>(serviceProvider, new object[]{(TagReadControlsNamespaceInfo.Singleton)}, @"avares://Elvoro.AvaloniaUI/Themes/TagReadControls.axaml"){
                RootObject = rootInstance,
                IntermediateRoot = rootInstance
            };
            var parent = rootInstance;
            // PushParent puts the dictionary on the context's parent stack before any factory is
            // created, so each factory is handed a context whose current parent is this
            // dictionary. The PopParent after the block removes it again, and the two calls must
            // stay paired.
            context.PushParent(parent);
            // Same reference as parent and rootInstance; the AddDeferred calls go through it.
            var dictionary = parent;
            {
                // As in PopulateIcons, this is null only for a null rootInstance, in which case
                // pre-sizing is skipped.
                var target = dictionary as global::Avalonia.Controls.ResourceDictionary;
                if (target != null)
                {
                    #pragma warning disable 618
                    // Reserves space for the eight deferred entries that follow. Keys are of two
                    // kinds: control types such as ColorSwatch and StoryLinkRow, so those entries
                    // are keyed by a Type object, and strings such as StoryLinkEntryTemplate. Each
                    // factory comes from DeferredTransformationFactoryV3, given the builder's
                    // address as nint and the context. The builder takes an IServiceProvider and
                    // returns object, and that object becomes the entry's value.
                    target.EnsureCapacity(target.Count + 8);
                    #pragma warning restore 618
                }
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.ColorSwatch), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_80.Build_1), context));
                (dictionary).AddDeferred(@"StoryLinkEntryTemplate", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_80.Build_3), context));
                (dictionary).AddDeferred(@"AppearanceEntryTemplate", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_80.Build_5), context));
                (dictionary).AddDeferred(@"AppearanceRootTemplate", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_80.Build_7), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.StoryLinkRow), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_80.Build_10), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.BreadcrumbRow), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_80.Build_13), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.TagIdentityArt), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_80.Build_15), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.TagIdentityBanner), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_80.Build_17), context));
            }
            // Pops the dictionary pushed above, so the parent stack is back to its state from
            // before this method's block.
            context.PopParent();
            // Completes the name scope last, after the parent stack has been restored.
            context.AvaloniaNameScope.Complete();
        }
        /// <summary>
        /// Creates a new dictionary and fills it through PopulateTagReadControls. The returned
        /// dictionary holds eight deferred entries, none of which has been built yet.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary BuildTagReadControls(System.IServiceProvider serviceProvider) {
            var rootInstance = new Avalonia.Controls.ResourceDictionary();
            AvaloniaResources.PopulateTagReadControls(serviceProvider, rootInstance);
            return rootInstance;
        }
        /// <summary>
        /// Creates the context for the analytics source and completes its name scope, but adds no
        /// entries, so rootInstance comes back with the contents it went in with. Unlike the other
        /// Populate methods, it pushes no parent and reserves no capacity.
        /// </summary>
        public static void PopulateAnalyticsResources(System.IServiceProvider serviceProvider, Avalonia.Controls.ResourceDictionary rootInstance) {
            // The context is built with the analytics namespace info and URI, but the only thing
            // read from it below is the name scope.
            var context = new XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>(serviceProvider, new object[]{(AnalyticsResourcesNamespaceInfo.Singleton)}, @"avares://Elvoro.AvaloniaUI/Themes/AnalyticsResources.axaml"){
                RootObject = rootInstance,
                IntermediateRoot = rootInstance
            };
            // Completing the scope is the only work done on the context here.
            context.AvaloniaNameScope.Complete();
        }
        /// <summary>
        /// Because PopulateAnalyticsResources adds nothing, the dictionary this returns is empty.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary BuildAnalyticsResources(System.IServiceProvider serviceProvider) {
            var rootInstance = new Avalonia.Controls.ResourceDictionary();
            AvaloniaResources.PopulateAnalyticsResources(serviceProvider, rootInstance);
            return rootInstance;
        }
        /// <summary>
        /// Follows the pattern of PopulateTagReadControls for the shared-controls source. It
        /// registers eight deferred entries, each built by a XamlClosure_59 builder on lookup.
        /// Seven are keyed by control type and one by the string LabeledChoiceItemTemplate.
        /// </summary>
        public static unsafe void PopulateSharedControls(System.IServiceProvider serviceProvider, Avalonia.Controls.ResourceDictionary rootInstance) {
            // This URI points under Shared/Controls rather than Themes. Through this context, it
            // and SharedControlsNamespaceInfo are passed to every deferred factory below.
            var context = new XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>(serviceProvider, new object[]{(SharedControlsNamespaceInfo.Singleton)}, @"avares://Elvoro.AvaloniaUI/Shared/Controls/SharedControls.axaml"){
                RootObject = rootInstance,
                IntermediateRoot = rootInstance
            };
            var parent = rootInstance;
            // Pushed before the first factory is created and popped after the last one, keeping
            // push and pop balanced within this method.
            context.PushParent(parent);
            // Same reference as parent and rootInstance.
            var dictionary = parent;
            {
                // Null only for a null rootInstance; pre-sizing is then skipped.
                var target = dictionary as global::Avalonia.Controls.ResourceDictionary;
                if (target != null)
                {
                    #pragma warning disable 618
                    // Pre-sizes for the eight AddDeferred calls below, so the capacity hint
                    // matches the number of entries added: with 3 entries already present, the
                    // request is 11.
                    target.EnsureCapacity(target.Count + 8);
                    #pragma warning restore 618
                }
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.TagMarkerAvatar), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_59.Build_1), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.TagReference), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_59.Build_3), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.ColorEditorRow), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_59.Build_5), context));
                (dictionary).AddDeferred(@"LabeledChoiceItemTemplate", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_59.Build_7), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.StatTile), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_59.Build_9), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.GhostSection), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_59.Build_11), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.DragGrip), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_59.Build_13), context));
                (dictionary).AddDeferred(typeof(global::Elvoro.AvaloniaUI.Shared.Controls.OptionsFlyoutButton), Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<System.IServiceProvider, object>)(&XamlClosure_59.Build_15), context));
            }
            // Restores the parent stack before the name scope is completed, the same closing order
            // as PopulateTagReadControls.
            context.PopParent();
            // Final step, after all eight factories are registered and the parent is popped.
            context.AvaloniaNameScope.Complete();
        }
        /// <summary>
        /// Builds the shared-controls dictionary from an empty one. Callers that must fill a
        /// dictionary they already hold use PopulateSharedControls directly, keeping in mind any
        /// keys it may already contain.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary BuildSharedControls(System.IServiceProvider serviceProvider) {
            var rootInstance = new Avalonia.Controls.ResourceDictionary();
            AvaloniaResources.PopulateSharedControls(serviceProvider, rootInstance);
            return rootInstance;
        }
    }
}
