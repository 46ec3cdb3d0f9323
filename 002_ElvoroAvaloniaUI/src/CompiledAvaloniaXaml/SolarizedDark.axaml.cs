/*
 * Fills Avalonia resource dictionaries with named Color entries for three palettes: a dark and a
 * light base palette of 60 keys each, and a 7-key analytics palette. Each Populate method builds a
 * XAML runtime context around the target dictionary, reserves room, adds its colors through
 * IDictionary.Add, and then calls CompleteNameScope, which must run last to finish the context's
 * name scope. Each Build method creates a fresh dictionary and delegates to its Populate
 * counterpart. The two base palettes add the same keys in the same order, so either can back the
 * same key lookups.
 */
namespace CompiledAvaloniaXaml
{
    using global::System;
    using global::System.Collections.Generic;
    using global::Avalonia.Controls;
    using global::Avalonia.Media;
    using global::Avalonia.Markup.Xaml.XamlIl.Runtime;

    public partial class bdz
    {
        /// <summary>
        /// Adds the 60 dark-palette colors to the given dictionary without clearing it. Keys go in
        /// through IDictionary.Add, whose contract rejects a key already present. Calling this
        /// twice on one dictionary, or on one that already holds a light base palette, therefore
        /// fails instead of overwriting.
        /// </summary>
        public static void PopulateSolarizedDark(IServiceProvider serviceProvider, ResourceDictionary dictionary)
        {
            // The context pairs the service provider with a one-element parent stack holding the
            // singleton and a base URI naming the source palette. CompleteNameScope later
            // finalizes this context's name scope.
            var context = new XamlIlContext.Context<ResourceDictionary>(serviceProvider, new object[] { bkc.Singleton }, "avares://Elvoro.AvaloniaUI/Themes/Palettes/Base/SolarizedDark.axaml");
            // Both roots point at the target dictionary, so anything resolving through the context
            // sees the dictionary that is being filled.
            context.RootObject = dictionary;
            context.IntermediateRoot = dictionary;
            // Reserves space for exactly the 60 Add calls below on top of any existing entries. A
            // fresh dictionary from BuildSolarizedDark goes from 0 entries to a capacity of 60. If
            // entries are added or removed below, this count should change with them.
            dictionary.EnsureCapacity(dictionary.Count + 60);
            // The cast exposes the untyped Add, so keys are strings and values are boxed Color
            // structs.
            var resources = (IDictionary<object, object>)dictionary;
            // Each value is a packed 32-bit ARGB number passed to Color.FromUInt32, and equal
            // numbers give equal colors. In this palette LayerColor, SceneColor, ControlInputColor
            // and TextFillInverseColor all share the value 4278662722.
            resources.Add("ChromeBackgroundColor", Color.FromUInt32(4027004482u));
            resources.Add("ChromeBorderColor", Color.FromUInt32(1181055875u));
            resources.Add("ChromeTextPrimaryColor", Color.FromUInt32(3867382934u));
            resources.Add("ChromeTextSecondaryColor", Color.FromUInt32(3029574049u));
            resources.Add("ChromeOnAccentColor", Color.FromUInt32(4294833891u));
            resources.Add("ChromeHoverColor", Color.FromUInt32(452851427u));
            resources.Add("BaseBackgroundColor", Color.FromUInt32(4278201142u));
            resources.Add("LayerColor", Color.FromUInt32(4278662722u));
            resources.Add("LayerAltColor", Color.FromUInt32(4278861646u));
            resources.Add("SceneColor", Color.FromUInt32(4278662722u));
            resources.Add("SurfaceColor", Color.FromUInt32(4279060311u));
            resources.Add("ControlFillColor", Color.FromUInt32(4278926411u));
            resources.Add("ControlHoverColor", Color.FromUInt32(4279322967u));
            resources.Add("ControlPressColor", Color.FromUInt32(4278529339u));
            resources.Add("ControlDisabledColor", Color.FromUInt32(4278394407u));
            resources.Add("ControlInputColor", Color.FromUInt32(4278662722u));
            resources.Add("StrokeColor", Color.FromUInt32(4279914334u));
            resources.Add("Stroke2Color", Color.FromUInt32(4280967797u));
            resources.Add("ScrollBarThumbColor", Color.FromUInt32(4281230456u));
            resources.Add("ScrollBarThumbHoverColor", Color.FromUInt32(4283204246u));
            resources.Add("ScrollBarThumbPressedColor", Color.FromUInt32(4286162868u));
            resources.Add("ScrollBarThumbDisabledColor", Color.FromUInt32(4279914334u));
            resources.Add("TextFillPrimaryColor", Color.FromUInt32(4286813334u));
            resources.Add("TextFillSecondaryColor", Color.FromUInt32(4287865249u));
            resources.Add("TextFillTertiaryColor", Color.FromUInt32(4284840835u));
            resources.Add("TextFillDisabledColor", Color.FromUInt32(4283985525u));
            resources.Add("TextFillInverseColor", Color.FromUInt32(4278662722u));
            // AccentDefaultColor and AccentTertiaryColor use the light palette's two values the
            // other way round. Here they are 4283084268 and 4280716242; in PopulateSolarizedLight
            // they are 4280716242 and 4283084268.
            resources.Add("AccentDefaultColor", Color.FromUInt32(4283084268u));
            resources.Add("AccentSecondaryColor", Color.FromUInt32(4282031584u));
            resources.Add("AccentTertiaryColor", Color.FromUInt32(4280716242u));
            resources.Add("AccentDisabledColor", Color.FromUInt32(4280187840u));
            resources.Add("TextOnAccentColor", Color.FromUInt32(4278201142u));
            resources.Add("TextOnAccentMutedColor", Color.FromUInt32(2147494710u));
            resources.Add("SubtleSecondaryColor", Color.FromUInt32(318633699u));
            resources.Add("SubtleTertiaryColor", Color.FromUInt32(519960291u));
            // The danger, green, caution and AccentPrimary values match the light palette exactly,
            // so these four stay the same across both base palettes.
            resources.Add("ButtonDangerColor", Color.FromUInt32(4292620847u));
            resources.Add("ButtonGreenColor", Color.FromUInt32(4286945536u));
            resources.Add("WarningCautionColor", Color.FromUInt32(4291513110u));
            resources.Add("AccentPrimaryColor", Color.FromUInt32(4280716242u));
            resources.Add("EditorSelectionColor", Color.FromUInt32(1498066412u));
            resources.Add("TextAnnotationLinkColor", Color.FromUInt32(4280716242u));
            resources.Add("TextAnnotationNoteColor", Color.FromUInt32(4290087168u));
            resources.Add("SurfaceBackgroundColor", Color.FromUInt32(4278201142u));
            // TextPrimaryColor repeats TextFillPrimaryColor's value 4286813334. Changing one
            // without the other makes the two keys diverge.
            resources.Add("TextPrimaryColor", Color.FromUInt32(4286813334u));
            resources.Add("CanvasSelectionAccentColor", Color.FromUInt32(4294833891u));
            resources.Add("SnippetHandleFillColor", Color.FromUInt32(4294833891u));
            // The Ws entries complete the 60. WsTimestampLabelColor below reuses
            // TextFillSecondaryColor's value 4287865249.
            resources.Add("WsFocusFillColor", Color.FromUInt32(4278994787u));
            resources.Add("WsFocusBorderColor", Color.FromUInt32(3693781400u));
            resources.Add("WsEmptySlotFillColor", Color.FromUInt32(744848259u));
            resources.Add("WsDragGhostFillColor", Color.FromUInt32(1214610307u));
            resources.Add("WsEmptySlotOutlineColor", Color.FromUInt32(1887148706u));
            resources.Add("WsSpaceGuideColor", Color.FromUInt32(1483045763u));
            resources.Add("WsTimestampHeaderFillColor", Color.FromUInt32(4278202941u));
            resources.Add("WsTimestampHeaderBorderColor", Color.FromUInt32(1713000286u));
            resources.Add("WsTimestampLabelColor", Color.FromUInt32(4287865249u));
            resources.Add("WsSceneFillColor", Color.FromUInt32(4278665294u));
            resources.Add("WsSceneBorderColor", Color.FromUInt32(3224019352u));
            resources.Add("WsGridMajorDotColor", Color.FromUInt32(1417909398u));
            resources.Add("WsGridMinorDotColor", Color.FromUInt32(811101813u));
            resources.Add("WsInvalidColor", Color.FromUInt32(4292632664u));
            // Runs only after every Add, so the name scope is completed once the dictionary holds
            // its full set.
            CompleteNameScope(dictionary, context);
        }

        /// <summary>
        /// Creates an empty dictionary, fills it and returns it, so the duplicate-key failure of
        /// the Populate method cannot arise here.
        /// </summary>
        public static ResourceDictionary BuildSolarizedDark(IServiceProvider serviceProvider)
        {
            ResourceDictionary dictionary = new ResourceDictionary();
            PopulateSolarizedDark(serviceProvider, dictionary);
            return dictionary;
        }

        /// <summary>
        /// Adds the 7 analytics colors. None of its keys appears in either base palette, so it can
        /// be populated into the same dictionary as one of them without a duplicate-key failure.
        /// </summary>
        public static void PopulateAnalyticsSolarizedLight(IServiceProvider serviceProvider, ResourceDictionary dictionary)
        {
            // Same context setup as the base palettes, but with a different singleton in the
            // parent stack and a base URI naming the analytics palette.
            var context = new XamlIlContext.Context<ResourceDictionary>(serviceProvider, new object[] { bjw.Singleton }, "avares://Elvoro.AvaloniaUI/Themes/Palettes/Analytics/AnalyticsSolarizedLight.axaml");
            context.RootObject = dictionary;
            context.IntermediateRoot = dictionary;
            // Seven matches the seven Add calls below.
            dictionary.EnsureCapacity(dictionary.Count + 7);
            var resources = (IDictionary<object, object>)dictionary;
            resources.Add("AnalyticsSeriesPrimaryColor", Color.FromUInt32(4280384630u));
            resources.Add("AnalyticsSeriesSecondaryColor", Color.FromUInt32(4284375720u));
            resources.Add("AnalyticsGraphEdgeColor", Color.FromUInt32(4284840835u));
            // The status colors reuse other entries' values. Status1 equals GraphEdge
            // (4284840835), Status2 equals SeriesPrimary and Status4 equals SeriesSecondary; only
            // Status3 has a value of its own.
            resources.Add("AnalyticsStatus1Color", Color.FromUInt32(4284840835u));
            resources.Add("AnalyticsStatus2Color", Color.FromUInt32(4280384630u));
            resources.Add("AnalyticsStatus3Color", Color.FromUInt32(4280119198u));
            resources.Add("AnalyticsStatus4Color", Color.FromUInt32(4284375720u));
            CompleteNameScope(dictionary, context);
        }

        public static ResourceDictionary BuildAnalyticsSolarizedLight(IServiceProvider serviceProvider)
        {
            ResourceDictionary dictionary = new ResourceDictionary();
            PopulateAnalyticsSolarizedLight(serviceProvider, dictionary);
            return dictionary;
        }

        /// <summary>
        /// Light counterpart of PopulateSolarizedDark, with the same 60 keys in the same order and
        /// the same duplicate-key behaviour on a non-empty dictionary.
        /// </summary>
        public static void PopulateSolarizedLight(IServiceProvider serviceProvider, ResourceDictionary dictionary)
        {
            var context = new XamlIlContext.Context<ResourceDictionary>(serviceProvider, new object[] { bkd.Singleton }, "avares://Elvoro.AvaloniaUI/Themes/Palettes/Base/SolarizedLight.axaml");
            context.RootObject = dictionary;
            context.IntermediateRoot = dictionary;
            dictionary.EnsureCapacity(dictionary.Count + 60);
            var resources = (IDictionary<object, object>)dictionary;
            resources.Add("ChromeBackgroundColor", Color.FromUInt32(4042189013u));
            resources.Add("ChromeBorderColor", Color.FromUInt32(1006644022u));
            resources.Add("ChromeTextPrimaryColor", Color.FromUInt32(3859232322u));
            resources.Add("ChromeTextSecondaryColor", Color.FromUInt32(3025694325u));
            resources.Add("ChromeOnAccentColor", Color.FromUInt32(4294833891u));
            resources.Add("ChromeHoverColor", Color.FromUInt32(336016962u));
            resources.Add("BaseBackgroundColor", Color.FromUInt32(4294833891u));
            resources.Add("LayerColor", Color.FromUInt32(4293847253u));
            resources.Add("LayerAltColor", Color.FromUInt32(4294175962u));
            resources.Add("SceneColor", Color.FromUInt32(4294833891u));
            resources.Add("SurfaceColor", Color.FromUInt32(4293254344u));
            resources.Add("ControlFillColor", Color.FromUInt32(4294175962u));
            resources.Add("ControlHoverColor", Color.FromUInt32(4293451981u));
            resources.Add("ControlPressColor", Color.FromUInt32(4292662206u));
            resources.Add("ControlDisabledColor", Color.FromUInt32(4294439397u));
            resources.Add("ControlInputColor", Color.FromUInt32(4294833891u));
            resources.Add("StrokeColor", Color.FromUInt32(4291148968u));
            resources.Add("Stroke2Color", Color.FromUInt32(4289438362u));
            resources.Add("ScrollBarThumbColor", Color.FromUInt32(4290096280u));
            resources.Add("ScrollBarThumbHoverColor", Color.FromUInt32(4288320386u));
            resources.Add("ScrollBarThumbPressedColor", Color.FromUInt32(4286346857u));
            resources.Add("ScrollBarThumbDisabledColor", Color.FromUInt32(4291148968u));
            resources.Add("TextFillPrimaryColor", Color.FromUInt32(4278662722u));
            resources.Add("TextFillSecondaryColor", Color.FromUInt32(4283985525u));
            resources.Add("TextFillTertiaryColor", Color.FromUInt32(4284840835u));
            resources.Add("TextFillDisabledColor", Color.FromUInt32(4287865249u));
            resources.Add("TextFillInverseColor", Color.FromUInt32(4293847253u));
            resources.Add("AccentDefaultColor", Color.FromUInt32(4280716242u));
            resources.Add("AccentSecondaryColor", Color.FromUInt32(4282031584u));
            resources.Add("AccentTertiaryColor", Color.FromUInt32(4283084268u));
            resources.Add("AccentDisabledColor", Color.FromUInt32(4280187840u));
            resources.Add("TextOnAccentColor", Color.FromUInt32(4294833891u));
            resources.Add("TextOnAccentMutedColor", Color.FromUInt32(2164127459u));
            resources.Add("SubtleSecondaryColor", Color.FromUInt32(302462530u));
            resources.Add("SubtleTertiaryColor", Color.FromUInt32(503789122u));
            resources.Add("ButtonDangerColor", Color.FromUInt32(4292620847u));
            resources.Add("ButtonGreenColor", Color.FromUInt32(4286945536u));
            resources.Add("WarningCautionColor", Color.FromUInt32(4291513110u));
            resources.Add("AccentPrimaryColor", Color.FromUInt32(4280716242u));
            resources.Add("EditorSelectionColor", Color.FromUInt32(1495698386u));
            resources.Add("TextAnnotationLinkColor", Color.FromUInt32(4283084268u));
            resources.Add("TextAnnotationNoteColor", Color.FromUInt32(4287326484u));
            resources.Add("SurfaceBackgroundColor", Color.FromUInt32(4294833891u));
            resources.Add("TextPrimaryColor", Color.FromUInt32(4278662722u));
            // In the dark palette CanvasSelectionAccentColor equals SnippetHandleFillColor. Here
            // it takes TextFillPrimaryColor's value 4278662722, while the handle fill stays
            // 4294833891.
            resources.Add("CanvasSelectionAccentColor", Color.FromUInt32(4278662722u));
            resources.Add("SnippetHandleFillColor", Color.FromUInt32(4294833891u));
            resources.Add("WsFocusFillColor", Color.FromUInt32(4291550952u));
            resources.Add("WsFocusBorderColor", Color.FromUInt32(3692709225u));
            resources.Add("WsEmptySlotFillColor", Color.FromUInt32(811101813u));
            resources.Add("WsDragGhostFillColor", Color.FromUInt32(1213754997u));
            resources.Add("WsEmptySlotOutlineColor", Color.FromUInt32(2287496821u));
            resources.Add("WsSpaceGuideColor", Color.FromUInt32(2019061365u));
            resources.Add("WsTimestampHeaderFillColor", Color.FromUInt32(4293978062u));
            resources.Add("WsTimestampHeaderBorderColor", Color.FromUInt32(1724234920u));
            resources.Add("WsTimestampLabelColor", Color.FromUInt32(4278662722u));
            resources.Add("WsSceneFillColor", Color.FromUInt32(4294966775u));
            resources.Add("WsSceneBorderColor", Color.FromUInt32(3357969362u));
            resources.Add("WsGridMajorDotColor", Color.FromUInt32(1750625909u));
            resources.Add("WsGridMinorDotColor", Color.FromUInt32(1080392579u));
            resources.Add("WsInvalidColor", Color.FromUInt32(4290329138u));
            CompleteNameScope(dictionary, context);
        }

        /// <summary>
        /// Returns a new dictionary filled by PopulateSolarizedLight.
        /// </summary>
        public static ResourceDictionary BuildSolarizedLight(IServiceProvider serviceProvider)
        {
            ResourceDictionary dictionary = new ResourceDictionary();
            PopulateSolarizedLight(serviceProvider, dictionary);
            return dictionary;
        }

        /// <summary>
        /// Finishes the context's name scope for a populated root. The scope is attached to the
        /// root only when the root is also a StyledElement, but Complete is called either way. Each
        /// Populate method therefore calls this once, after its last Add.
        /// </summary>
        private static void CompleteNameScope(ResourceDictionary root, XamlIlContext.Context<ResourceDictionary> context)
        {
            // The cast to object lets the pattern test against StyledElement run whatever the
            // static ResourceDictionary type allows.
            if ((object)root is global::Avalonia.StyledElement element)
                NameScope.SetNameScope(element, context.AvaloniaNameScope);
            context.AvaloniaNameScope.Complete();
        }

        internal partial class bea : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Maps each string key to a read-only list of XML namespace info entries.
            /// </summary>
            private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> _xmlNamespaces;
            /// <summary>
            /// Shared provider instance, held in a public static field that is not readonly.
            /// </summary>
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton;

            /// <summary>
            /// Builds one namespace info entry from a CLR namespace and an assembly name, setting
            /// only those two properties.
            /// </summary>
            private static AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string clrAssemblyName)
            {
                return new AvaloniaXamlIlXmlNamespaceInfo
                { ClrNamespace = clrNamespace, ClrAssemblyName = clrAssemblyName };
            }
        }
    }
}
