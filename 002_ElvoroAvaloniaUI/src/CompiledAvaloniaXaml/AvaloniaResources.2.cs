namespace CompiledAvaloniaXaml {
    using System.ComponentModel;
    using Avalonia.Controls;
    using Avalonia.Controls.Manipulation;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Animation.Easings;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using System;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Media.Imaging;
    using Avalonia.Styling;
    using Avalonia.Controls.Converters;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Documents;
    using Avalonia.Input;
    using Avalonia.Markup.Xaml.Styling;
    using System.Collections.Generic;
    using Avalonia.Data;
    
    
    /// <summary>
    /// Palette resource dictionaries.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class AvaloniaResources {
        
        /// <summary>
        /// Populates the ChromeShared palette.
        /// </summary>
        public static unsafe void PopulateChromeShared(global::System.IServiceProvider i, Avalonia.Controls.ResourceDictionary rootInstance) {
            global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> __context = new global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(i, new object[]{ChromeSharedNamespaceInfo.Singleton},@"avares://Elvoro.AvaloniaUI/Themes/Palettes/ChromeShared.axaml");
            // Both root slots point at the caller's dictionary, so anything that later resolves
            // through the context, including the deferred brush factories, sees this dictionary as
            // the document root.
            __context.RootObject = rootInstance;
            __context.IntermediateRoot = rootInstance;
            
            // resources, __parent and NamedScope are all aliases of rootInstance, so writes
            // through any of them reach the caller's dictionary. resources is the alias the
            // closing name-scope check tests.
            Avalonia.Controls.ResourceDictionary resources = rootInstance;
            
            Avalonia.Controls.ResourceDictionary __parent = resources;
            // Pushes the dictionary onto the context's parent stack while the entries below are
            // added. The matching PopParent follows the last Add, and the two calls must stay
            // paired or the stack is left holding this dictionary.
            __context.PushParent(__parent);
            
            Avalonia.Controls.ResourceDictionary NamedScope = __parent;
            // The cast back to ResourceDictionary yields null only when rootInstance itself is
            // null. In that case the capacity step is skipped and the first AddDeferred throws a
            // NullReferenceException.
            __parent = ((Avalonia.Controls.ResourceDictionary)(NamedScope as Avalonia.Controls.ResourceDictionary));
            if ((__parent != null)) {
                // Reserves room for the 15 entries this method adds, ten deferred brushes plus
                // five shadow values, so the dictionary is not resized repeatedly during
                // insertion. A dictionary that starts with 3 entries is sized for 18.
                __parent.EnsureCapacity((__parent .Count + 15));
            }
            // Each brush is stored as a deferred entry. The address of a static Build_N method is
            // taken as an unmanaged function pointer, which is why the method is marked unsafe.
            // That pointer is wrapped together with the context, and the value is produced only
            // when the key is first resolved.
            NamedScope.AddDeferred("ChromeBackgroundBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_1), __context));
            NamedScope.AddDeferred("ChromeBorderBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_2), __context));
            NamedScope.AddDeferred("ChromeAccentBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_3), __context));
            NamedScope.AddDeferred("ChromeTextPrimaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_4), __context));
            NamedScope.AddDeferred("ChromeTextSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_5), __context));
            NamedScope.AddDeferred("ChromeOnAccentBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_6), __context));
            NamedScope.AddDeferred("ChromeHoverBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_7), __context));
            NamedScope.AddDeferred("SurfaceBackgroundBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_8), __context));
            NamedScope.AddDeferred("TextPrimaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_9), __context));
            // Build_1 through Build_10 pair one-to-one with the ten keys in order. Changing a
            // key's Build_N number attaches a different factory's value to that key. The shadow
            // entries after this line are created immediately rather than deferred.
            NamedScope.AddDeferred("ChromeScrimBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_75.Build_10), __context));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("ChromeShadowColorSubtle", global::Avalonia.Media.Color.FromUInt32(536870912));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("ChromeShadowColorSoft", global::Avalonia.Media.Color.FromUInt32(1073741824));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("ChromeShadowColorStrong", global::Avalonia.Media.Color.FromUInt32(1342177280));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("ChromeShadowColorHeavy", global::Avalonia.Media.Color.FromUInt32(1610612736));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("ChromeFloatingOverlayShadow", global::Avalonia.Media.BoxShadows.Parse("0 2 8 0 #40000000"));
            // Popped after the last entry and before the name-scope step. This returns the parent
            // stack to the state it had before this method began.
            __context.PopParent();
            Avalonia.StyledElement __styledElement;
            // The name scope is attached only if the root object is also a StyledElement.
            // Otherwise this step is skipped, but the scope is still completed on the next line.
            if (((__styledElement = (resources as Avalonia.StyledElement)) != null)) {
                Avalonia.Controls.NameScope.SetNameScope(__styledElement, __context.AvaloniaNameScope);
            }
            // Marks the context's name scope as complete. This runs on every call, whether or not
            // a StyledElement received the scope.
            __context.AvaloniaNameScope.Complete();
        }
        
        /// <summary>
        /// Builds the ChromeShared palette.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary BuildChromeShared(global::System.IServiceProvider i) {
            // Always returns a new dictionary, whereas Populate fills whichever dictionary it is
            // given.
            Avalonia.Controls.ResourceDictionary rootInstance = new Avalonia.Controls.ResourceDictionary();
            PopulateChromeShared(i, rootInstance);
            // The returned instance is the same object Populate filled, with its deferred entries
            // still bound to that call's context.
            return rootInstance;
        }
        
        /// <summary>
        /// Populates the AnalyticsBrushesShared palette.
        /// </summary>
        public static unsafe void PopulateAnalyticsBrushesShared(global::System.IServiceProvider i, Avalonia.Controls.ResourceDictionary rootInstance) {
            // Follows the same sequence as ChromeShared but is tied to the AnalyticsBrushesShared
            // path, and every entry it adds is deferred.
            global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> __context = new global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(i, new object[]{AnalyticsBrushesSharedNamespaceInfo.Singleton},@"avares://Elvoro.AvaloniaUI/Themes/Palettes/Analytics/AnalyticsBrushesShared.axaml");
            __context.RootObject = rootInstance;
            __context.IntermediateRoot = rootInstance;
            
            Avalonia.Controls.ResourceDictionary resources = rootInstance;
            
            Avalonia.Controls.ResourceDictionary __parent = resources;
            __context.PushParent(__parent);
            
            Avalonia.Controls.ResourceDictionary NamedScope = __parent;
            __parent = ((Avalonia.Controls.ResourceDictionary)(NamedScope as Avalonia.Controls.ResourceDictionary));
            if ((__parent != null)) {
                // All 15 entries here are deferred brushes, so the reservation matches them
                // exactly; a dictionary that starts empty is sized for 15.
                __parent.EnsureCapacity((__parent .Count + 15));
            }
            // Build_1 through Build_15 pair one-to-one with these keys in order. Because each
            // value is made on first lookup, an exception thrown inside a factory surfaces when
            // the key is looked up, not during this call.
            NamedScope.AddDeferred("AnalyticsSeriesPrimaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_1), __context));
            NamedScope.AddDeferred("AnalyticsSeriesSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_2), __context));
            NamedScope.AddDeferred("AnalyticsGraphEdgeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_3), __context));
            NamedScope.AddDeferred("AnalyticsNeutralBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_4), __context));
            NamedScope.AddDeferred("AnalyticsCautionBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_5), __context));
            NamedScope.AddDeferred("AnalyticsNegativeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_6), __context));
            NamedScope.AddDeferred("AnalyticsStatus1Brush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_7), __context));
            NamedScope.AddDeferred("AnalyticsStatus2Brush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_8), __context));
            NamedScope.AddDeferred("AnalyticsStatus3Brush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_9), __context));
            NamedScope.AddDeferred("AnalyticsStatus4Brush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_10), __context));
            NamedScope.AddDeferred("AnalyticsRolePlantBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_11), __context));
            NamedScope.AddDeferred("AnalyticsRoleRevealBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_12), __context));
            NamedScope.AddDeferred("AnalyticsRoleMisdirectBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_13), __context));
            NamedScope.AddDeferred("AnalyticsRolePayoffBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_14), __context));
            NamedScope.AddDeferred("AnalyticsLabelBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&XamlClosure_74.Build_15), __context));
            // Ends the parent scope opened before the deferred entries, keeping the push/pop
            // pairing balanced.
            __context.PopParent();
            Avalonia.StyledElement __styledElement;
            if (((__styledElement = (resources as Avalonia.StyledElement)) != null)) {
                Avalonia.Controls.NameScope.SetNameScope(__styledElement, __context.AvaloniaNameScope);
            }
            // Runs on every call, as in the ChromeShared method.
            __context.AvaloniaNameScope.Complete();
        }
        
        /// <summary>
        /// Builds the AnalyticsBrushesShared palette.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary BuildAnalyticsBrushesShared(global::System.IServiceProvider i) {
            Avalonia.Controls.ResourceDictionary rootInstance = new Avalonia.Controls.ResourceDictionary();
            PopulateAnalyticsBrushesShared(i, rootInstance);
            // Hands back the populated dictionary whose deferred brushes are still unresolved.
            return rootInstance;
        }
        
        /// <summary>
        /// Populates the AnalyticsCozyDark palette.
        /// </summary>
        public static void PopulateAnalyticsCozyDark(global::System.IServiceProvider i, Avalonia.Controls.ResourceDictionary rootInstance) {
            // No deferred entries are added here, so the method needs no unsafe context and never
            // pushes the dictionary onto the context's parent stack. The context is still created
            // so the name scope can be set and completed at the end.
            global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> __context = new global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(i, new object[]{AnalyticsCozyDarkNamespaceInfo.Singleton},@"avares://Elvoro.AvaloniaUI/Themes/Palettes/Analytics/AnalyticsCozyDark.axaml");
            __context.RootObject = rootInstance;
            __context.IntermediateRoot = rootInstance;
            
            Avalonia.Controls.ResourceDictionary resources = rootInstance;
            
            Avalonia.Controls.ResourceDictionary NamedScope = resources;
            // Values go in through IDictionary<object, object>.Add. Under that contract, calling
            // Populate again on the same dictionary, or on one that already holds any of these
            // keys, fails at the first repeated key.
            Avalonia.Controls.ResourceDictionary __parent = NamedScope;
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsSeriesPrimaryColor", global::Avalonia.Media.Color.FromUInt32(4290352479));
            // The capacity reservation happens after the first color has already been added, so
            // Count already includes that color. Starting from an empty dictionary, Count is 1 and
            // the target becomes 8 for the seven colors in total.
            Avalonia.Controls.ResourceDictionary __parent1 = ((Avalonia.Controls.ResourceDictionary)(__parent as Avalonia.Controls.ResourceDictionary));
            if ((__parent1 != null)) {
                __parent1.EnsureCapacity((__parent1 .Count + 7));
            }
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsSeriesSecondaryColor", global::Avalonia.Media.Color.FromUInt32(4286485414));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsGraphEdgeColor", global::Avalonia.Media.Color.FromUInt32(4286018412));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsStatus1Color", global::Avalonia.Media.Color.FromUInt32(4286018412));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsStatus2Color", global::Avalonia.Media.Color.FromUInt32(4290352479));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsStatus3Color", global::Avalonia.Media.Color.FromUInt32(4286485414));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsStatus4Color", global::Avalonia.Media.Color.FromUInt32(4284446864));
            // Several keys above hold the same packed value: Status1 matches GraphEdge, Status2
            // matches SeriesPrimary, and Status3 matches SeriesSecondary. Color is a value type,
            // so each key owns its own copy, and replacing one key's value later leaves the others
            // unchanged.
            Avalonia.StyledElement __styledElement;
            if (((__styledElement = (resources as Avalonia.StyledElement)) != null)) {
                Avalonia.Controls.NameScope.SetNameScope(__styledElement, __context.AvaloniaNameScope);
            }
            // The scope is completed even though this palette registers no names.
            __context.AvaloniaNameScope.Complete();
        }
        
        /// <summary>
        /// Builds the AnalyticsCozyDark palette.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary BuildAnalyticsCozyDark(global::System.IServiceProvider i) {
            // Creates an empty dictionary and lets Populate add all seven colors to it.
            Avalonia.Controls.ResourceDictionary rootInstance = new Avalonia.Controls.ResourceDictionary();
            PopulateAnalyticsCozyDark(i, rootInstance);
            // The returned dictionary holds only plain Color values, so nothing in it depends on
            // the context after this call.
            return rootInstance;
        }
        
        /// <summary>
        /// Populates the AnalyticsSemanticsDark palette.
        /// </summary>
        public static void PopulateAnalyticsSemanticsDark(global::System.IServiceProvider i, Avalonia.Controls.ResourceDictionary rootInstance) {
            // Same sequence as AnalyticsCozyDark, tied to the AnalyticsSemanticsDark path, with
            // ten colors instead of seven.
            global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> __context = new global::XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(i, new object[]{AnalyticsSemanticsDarkNamespaceInfo.Singleton},@"avares://Elvoro.AvaloniaUI/Themes/Palettes/Analytics/AnalyticsSemanticsDark.axaml");
            __context.RootObject = rootInstance;
            __context.IntermediateRoot = rootInstance;
            
            Avalonia.Controls.ResourceDictionary resources = rootInstance;
            
            Avalonia.Controls.ResourceDictionary NamedScope = resources;
            // As in CozyDark, every Add below writes straight into the caller's dictionary and
            // rejects any key that is already present.
            Avalonia.Controls.ResourceDictionary __parent = NamedScope;
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsPositiveColor", global::Avalonia.Media.Color.FromUInt32(4285504354));
            // The reservation again comes after the first add: from an empty dictionary Count is
            // 1, so the target becomes 11 for the ten colors.
            Avalonia.Controls.ResourceDictionary __parent1 = ((Avalonia.Controls.ResourceDictionary)(__parent as Avalonia.Controls.ResourceDictionary));
            if ((__parent1 != null)) {
                __parent1.EnsureCapacity((__parent1 .Count + 10));
            }
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsNegativeColor", global::Avalonia.Media.Color.FromUInt32(4291520853));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsNeutralColor", global::Avalonia.Media.Color.FromUInt32(4290292376));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsCautionColor", global::Avalonia.Media.Color.FromUInt32(4290943572));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsTagFallbackColor", global::Avalonia.Media.Color.FromUInt32(4286088563));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsRolePlantColor", global::Avalonia.Media.Color.FromUInt32(4290878037));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsRoleRevealColor", global::Avalonia.Media.Color.FromUInt32(4283404681));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsRoleMisdirectColor", global::Avalonia.Media.Color.FromUInt32(4290340178));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsRolePayoffColor", global::Avalonia.Media.Color.FromUInt32(4285239903));
            ((global::System.Collections.Generic.IDictionary<object, object>)(NamedScope)).Add("AnalyticsEmptyCellColor", global::Avalonia.Media.Color.FromUInt32(481864344));
            // All ten colors are in the dictionary at this point. The remaining steps deal only
            // with the name scope and do not change the entries.
            Avalonia.StyledElement __styledElement;
            if (((__styledElement = (resources as Avalonia.StyledElement)) != null)) {
                Avalonia.Controls.NameScope.SetNameScope(__styledElement, __context.AvaloniaNameScope);
            }
            // Completed on every call, matching the other Populate methods.
            __context.AvaloniaNameScope.Complete();
        }
        
        /// <summary>
        /// Builds the AnalyticsSemanticsDark palette.
        /// </summary>
        public static Avalonia.Controls.ResourceDictionary BuildAnalyticsSemanticsDark(global::System.IServiceProvider i) {
            // Creates an empty dictionary and lets Populate add the ten colors to it.
            Avalonia.Controls.ResourceDictionary rootInstance = new Avalonia.Controls.ResourceDictionary();
            PopulateAnalyticsSemanticsDark(i, rootInstance);
            // Returns the same instance Populate filled; nothing else holds a reference to it.
            return rootInstance;
        }
    }
}
