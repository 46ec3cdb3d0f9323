/*
 * Builds and fills Avalonia ResourceDictionary objects with named Color entries that make up theme
 * palettes: two full 60-entry sets (CozyDark and CozyDay) and smaller sets of analytics colors.
 * Each Build method creates an empty dictionary and passes it to its matching Populate method.
 * That method reserves room and then adds fixed string keys with colors made by Color.FromUInt32.
 * The Populate methods can also be called on an existing dictionary, so several sets can be merged
 * into one, as long as no key repeats. CozyDark and CozyDay add the same keys, and
 * PopulateAnalyticsCozyDay and PopulateAnalyticsDark share theirs, so key lookups work against
 * either variant.
 */
namespace CompiledAvaloniaXaml
{
    public partial class AvaloniaResources
    {
        /// <summary>
        /// Returns a new dictionary filled by PopulatePrecedingPalette. It follows the same
        /// create-then-populate pattern as the other Build methods, and the caller owns the
        /// returned instance.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary BuildPrecedingPalette(global::System.IServiceProvider serviceProvider)
        {
            var res = new global::Avalonia.Controls.ResourceDictionary();
            // Filling happens in a separate method so the same entries can also be added to a
            // dictionary the caller already holds.
            PopulatePrecedingPalette(serviceProvider, res);
            return res;
        }
        /// <summary>
        /// Returns a new dictionary holding only the CozyDark palette. Because the dictionary
        /// starts empty, none of the 60 Add calls can collide with an existing key.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary BuildCozyDark(global::System.IServiceProvider serviceProvider)
        {
            var res = new global::Avalonia.Controls.ResourceDictionary();
            PopulateCozyDark(serviceProvider, res);
            return res;
        }
        /// <summary>
        /// Adds the 60 CozyDark colors to the supplied dictionary. It uses Add, not the indexer.
        /// Per the dictionary contract, Add throws if a key is already present, so calling this on
        /// a dictionary that already holds any of these keys stops partway. The entries added
        /// before the failure stay in the dictionary.
        /// </summary>
        public static void PopulateCozyDark(global::System.IServiceProvider serviceProvider, global::Avalonia.Controls.ResourceDictionary dictionary)
        {
            // Reserves space for exactly the 60 entries added below on top of what is already
            // there. For example, a dictionary holding 10 entries is grown to hold at least 70, so
            // the adds need no repeated resizing. If entries are added or removed here, this
            // number should be updated to match.
            dictionary.EnsureCapacity(dictionary.Count + 60);
            // Color.FromUInt32 takes one 32-bit value with alpha in the top byte, followed by red,
            // green and blue. Each literal below is therefore a complete color including its
            // opacity.
            dictionary.Add("ChromeBackgroundColor", global::Avalonia.Media.Color.FromUInt32(4028635411u));
            dictionary.Add("ChromeBorderColor", global::Avalonia.Media.Color.FromUInt32(1077817896u));
            dictionary.Add("ChromeTextPrimaryColor", global::Avalonia.Media.Color.FromUInt32(3706248392u));
            dictionary.Add("ChromeTextSecondaryColor", global::Avalonia.Media.Color.FromUInt32(2579015816u));
            // ChromeOnAccentColor and TextOnAccentColor below use the same value, so the two keys
            // currently render identically in this palette.
            dictionary.Add("ChromeOnAccentColor", global::Avalonia.Media.Color.FromUInt32(4279176459u));
            dictionary.Add("ChromeHoverColor", global::Avalonia.Media.Color.FromUInt32(352311464u));
            dictionary.Add("BaseBackgroundColor", global::Avalonia.Media.Color.FromUInt32(4279570704u));
            dictionary.Add("LayerColor", global::Avalonia.Media.Color.FromUInt32(4280293651u));
            dictionary.Add("LayerAltColor", global::Avalonia.Media.Color.FromUInt32(4280688665u));
            dictionary.Add("SceneColor", global::Avalonia.Media.Color.FromUInt32(4280425493u));
            dictionary.Add("SurfaceColor", global::Avalonia.Media.Color.FromUInt32(4280951321u));
            dictionary.Add("ControlFillColor", global::Avalonia.Media.Color.FromUInt32(4281214237u));
            dictionary.Add("ControlHoverColor", global::Avalonia.Media.Color.FromUInt32(4282004011u));
            dictionary.Add("ControlPressColor", global::Avalonia.Media.Color.FromUInt32(4280622357u));
            dictionary.Add("ControlDisabledColor", global::Avalonia.Media.Color.FromUInt32(4279768080u));
            dictionary.Add("ControlInputColor", global::Avalonia.Media.Color.FromUInt32(4280293651u));
            dictionary.Add("StrokeColor", global::Avalonia.Media.Color.FromUInt32(4282266152u));
            dictionary.Add("Stroke2Color", global::Avalonia.Media.Color.FromUInt32(4283580984u));
            dictionary.Add("ScrollBarThumbColor", global::Avalonia.Media.Color.FromUInt32(4285222714u));
            dictionary.Add("ScrollBarThumbHoverColor", global::Avalonia.Media.Color.FromUInt32(4287392586u));
            dictionary.Add("ScrollBarThumbPressedColor", global::Avalonia.Media.Color.FromUInt32(4289562457u));
            dictionary.Add("ScrollBarThumbDisabledColor", global::Avalonia.Media.Color.FromUInt32(4282266152u));
            // TextFillPrimaryColor and TextPrimaryColor further down share one value. LayerColor,
            // ControlInputColor, TextFillInverseColor and SurfaceBackgroundColor also share one
            // value with each other.
            dictionary.Add("TextFillPrimaryColor", global::Avalonia.Media.Color.FromUInt32(4291411110u));
            dictionary.Add("TextFillSecondaryColor", global::Avalonia.Media.Color.FromUInt32(4290291848u));
            dictionary.Add("TextFillTertiaryColor", global::Avalonia.Media.Color.FromUInt32(4287264864u));
            dictionary.Add("TextFillDisabledColor", global::Avalonia.Media.Color.FromUInt32(4284502090u));
            dictionary.Add("TextFillInverseColor", global::Avalonia.Media.Color.FromUInt32(4280293651u));
            // AccentTertiaryColor and AccentPrimaryColor further down hold the same value in this
            // palette. That differs from CozyDay, where AccentPrimaryColor matches
            // AccentDefaultColor instead.
            dictionary.Add("AccentDefaultColor", global::Avalonia.Media.Color.FromUInt32(4291997816u));
            dictionary.Add("AccentSecondaryColor", global::Avalonia.Media.Color.FromUInt32(4292788879u));
            dictionary.Add("AccentTertiaryColor", global::Avalonia.Media.Color.FromUInt32(4290352479u));
            dictionary.Add("AccentDisabledColor", global::Avalonia.Media.Color.FromUInt32(4287525967u));
            dictionary.Add("TextOnAccentColor", global::Avalonia.Media.Color.FromUInt32(4279176459u));
            dictionary.Add("TextOnAccentMutedColor", global::Avalonia.Media.Color.FromUInt32(2148864272u));
            dictionary.Add("SubtleSecondaryColor", global::Avalonia.Media.Color.FromUInt32(448370015u));
            dictionary.Add("SubtleTertiaryColor", global::Avalonia.Media.Color.FromUInt32(649696607u));
            dictionary.Add("ButtonDangerColor", global::Avalonia.Media.Color.FromUInt32(4287248938u));
            dictionary.Add("ButtonGreenColor", global::Avalonia.Media.Color.FromUInt32(4283066938u));
            dictionary.Add("WarningCautionColor", global::Avalonia.Media.Color.FromUInt32(4291922506u));
            dictionary.Add("AccentPrimaryColor", global::Avalonia.Media.Color.FromUInt32(4290352479u));
            dictionary.Add("EditorSelectionColor", global::Avalonia.Media.Color.FromUInt32(1506979960u));
            dictionary.Add("TextAnnotationLinkColor", global::Avalonia.Media.Color.FromUInt32(4286485414u));
            dictionary.Add("TextAnnotationNoteColor", global::Avalonia.Media.Color.FromUInt32(4289759834u));
            dictionary.Add("SurfaceBackgroundColor", global::Avalonia.Media.Color.FromUInt32(4280293651u));
            dictionary.Add("TextPrimaryColor", global::Avalonia.Media.Color.FromUInt32(4291411110u));
            // CanvasSelectionAccentColor and SnippetHandleFillColor share one value here, while
            // CozyDay gives them different values.
            dictionary.Add("CanvasSelectionAccentColor", global::Avalonia.Media.Color.FromUInt32(4293450952u));
            dictionary.Add("SnippetHandleFillColor", global::Avalonia.Media.Color.FromUInt32(4293450952u));
            // The Ws-prefixed keys complete the 60 entries. Each key here has a counterpart in
            // PopulateCozyDay, though WsDragGhostFillColor appears at a different position there.
            // Dictionary lookup ignores insertion order, so the two sets remain interchangeable.
            dictionary.Add("WsFocusFillColor", global::Avalonia.Media.Color.FromUInt32(4281288274u));
            dictionary.Add("WsFocusBorderColor", global::Avalonia.Media.Color.FromUInt32(3701717958u));
            dictionary.Add("WsEmptySlotFillColor", global::Avalonia.Media.Color.FromUInt32(747153848u));
            dictionary.Add("WsEmptySlotOutlineColor", global::Avalonia.Media.Color.FromUInt32(1888004536u));
            dictionary.Add("WsSpaceGuideColor", global::Avalonia.Media.Color.FromUInt32(1485351352u));
            dictionary.Add("WsTimestampHeaderFillColor", global::Avalonia.Media.Color.FromUInt32(4279833872u));
            dictionary.Add("WsTimestampHeaderBorderColor", global::Avalonia.Media.Color.FromUInt32(1716075052u));
            dictionary.Add("WsTimestampLabelColor", global::Avalonia.Media.Color.FromUInt32(4293448364u));
            dictionary.Add("WsSceneFillColor", global::Avalonia.Media.Color.FromUInt32(4280491544u));
            dictionary.Add("WsSceneBorderColor", global::Avalonia.Media.Color.FromUInt32(3230640823u));
            dictionary.Add("WsGridMajorDotColor", global::Avalonia.Media.Color.FromUInt32(1217637045u));
            dictionary.Add("WsGridMinorDotColor", global::Avalonia.Media.Color.FromUInt32(745704343u));
            dictionary.Add("WsInvalidColor", global::Avalonia.Media.Color.FromUInt32(4290797393u));
            // This is the sixtieth Add, which matches the capacity reserved at the start of the
            // method.
            dictionary.Add("WsDragGhostFillColor", global::Avalonia.Media.Color.FromUInt32(1216915896u));
        }
        /// <summary>
        /// Returns a new dictionary holding only the CozyDay palette, built the same way as
        /// BuildCozyDark.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary BuildCozyDay(global::System.IServiceProvider serviceProvider)
        {
            var res = new global::Avalonia.Controls.ResourceDictionary();
            PopulateCozyDay(serviceProvider, res);
            return res;
        }
        /// <summary>
        /// Adds the 60 CozyDay colors under the same keys that PopulateCozyDark uses. The same
        /// duplicate-key rule applies: a key that is already present makes Add throw, and earlier
        /// entries remain.
        /// </summary>
        public static void PopulateCozyDay(global::System.IServiceProvider serviceProvider, global::Avalonia.Controls.ResourceDictionary dictionary)
        {
            // Same reservation as in PopulateCozyDark. The 60 matches the count of Add calls
            // below, so a dictionary with Count 0 is sized to 60.
            dictionary.EnsureCapacity(dictionary.Count + 60);
            dictionary.Add("ChromeBackgroundColor", global::Avalonia.Media.Color.FromUInt32(4124889542u));
            dictionary.Add("ChromeBorderColor", global::Avalonia.Media.Color.FromUInt32(1724296853u));
            dictionary.Add("ChromeTextPrimaryColor", global::Avalonia.Media.Color.FromUInt32(3762498841u));
            dictionary.Add("ChromeTextSecondaryColor", global::Avalonia.Media.Color.FromUInt32(3010087983u));
            dictionary.Add("ChromeOnAccentColor", global::Avalonia.Media.Color.FromUInt32(4280948232u));
            dictionary.Add("ChromeHoverColor", global::Avalonia.Media.Color.FromUInt32(256060697u));
            dictionary.Add("BaseBackgroundColor", global::Avalonia.Media.Color.FromUInt32(4293650144u));
            dictionary.Add("LayerColor", global::Avalonia.Media.Color.FromUInt32(4292661702u));
            dictionary.Add("LayerAltColor", global::Avalonia.Media.Color.FromUInt32(4291870895u));
            dictionary.Add("SceneColor", global::Avalonia.Media.Color.FromUInt32(4294177005u));
            dictionary.Add("SurfaceColor", global::Avalonia.Media.Color.FromUInt32(4291010169u));
            dictionary.Add("ControlFillColor", global::Avalonia.Media.Color.FromUInt32(4293254871u));
            dictionary.Add("ControlHoverColor", global::Avalonia.Media.Color.FromUInt32(4292397755u));
            dictionary.Add("ControlPressColor", global::Avalonia.Media.Color.FromUInt32(4291542185u));
            dictionary.Add("ControlDisabledColor", global::Avalonia.Media.Color.FromUInt32(4293387231u));
            dictionary.Add("ControlInputColor", global::Avalonia.Media.Color.FromUInt32(4293650144u));
            dictionary.Add("StrokeColor", global::Avalonia.Media.Color.FromUInt32(4291210901u));
            dictionary.Add("Stroke2Color", global::Avalonia.Media.Color.FromUInt32(4290550134u));
            dictionary.Add("ScrollBarThumbColor", global::Avalonia.Media.Color.FromUInt32(4290947462u));
            dictionary.Add("ScrollBarThumbHoverColor", global::Avalonia.Media.Color.FromUInt32(4289563744u));
            dictionary.Add("ScrollBarThumbPressedColor", global::Avalonia.Media.Color.FromUInt32(4287589701u));
            dictionary.Add("ScrollBarThumbDisabledColor", global::Avalonia.Media.Color.FromUInt32(4291210901u));
            // TextFillPrimaryColor, TextPrimaryColor, CanvasSelectionAccentColor and
            // WsTimestampLabelColor below all use one value in this palette.
            dictionary.Add("TextFillPrimaryColor", global::Avalonia.Media.Color.FromUInt32(4282592537u));
            dictionary.Add("TextFillSecondaryColor", global::Avalonia.Media.Color.FromUInt32(4285156399u));
            dictionary.Add("TextFillTertiaryColor", global::Avalonia.Media.Color.FromUInt32(4287786831u));
            dictionary.Add("TextFillDisabledColor", global::Avalonia.Media.Color.FromUInt32(4289697923u));
            dictionary.Add("TextFillInverseColor", global::Avalonia.Media.Color.FromUInt32(4292661702u));
            dictionary.Add("AccentDefaultColor", global::Avalonia.Media.Color.FromUInt32(4286603321u));
            dictionary.Add("AccentSecondaryColor", global::Avalonia.Media.Color.FromUInt32(4288248396u));
            dictionary.Add("AccentTertiaryColor", global::Avalonia.Media.Color.FromUInt32(4290353770u));
            dictionary.Add("AccentDisabledColor", global::Avalonia.Media.Color.FromUInt32(4288316255u));
            dictionary.Add("TextOnAccentColor", global::Avalonia.Media.Color.FromUInt32(4294965485u));
            dictionary.Add("TextOnAccentMutedColor", global::Avalonia.Media.Color.FromUInt32(2164259053u));
            dictionary.Add("SubtleSecondaryColor", global::Avalonia.Media.Color.FromUInt32(343957561u));
            dictionary.Add("SubtleTertiaryColor", global::Avalonia.Media.Color.FromUInt32(528506937u));
            dictionary.Add("ButtonDangerColor", global::Avalonia.Media.Color.FromUInt32(4289871918u));
            dictionary.Add("ButtonGreenColor", global::Avalonia.Media.Color.FromUInt32(4283071040u));
            dictionary.Add("WarningCautionColor", global::Avalonia.Media.Color.FromUInt32(4288042271u));
            // AccentPrimaryColor repeats AccentDefaultColor here. PopulateAnalyticsCozyDay reuses
            // this same value for its primary series and status colors.
            dictionary.Add("AccentPrimaryColor", global::Avalonia.Media.Color.FromUInt32(4286603321u));
            dictionary.Add("EditorSelectionColor", global::Avalonia.Media.Color.FromUInt32(1501585465u));
            dictionary.Add("TextAnnotationLinkColor", global::Avalonia.Media.Color.FromUInt32(4283396233u));
            dictionary.Add("TextAnnotationNoteColor", global::Avalonia.Media.Color.FromUInt32(4287262031u));
            dictionary.Add("SurfaceBackgroundColor", global::Avalonia.Media.Color.FromUInt32(4293056975u));
            dictionary.Add("TextPrimaryColor", global::Avalonia.Media.Color.FromUInt32(4282592537u));
            dictionary.Add("CanvasSelectionAccentColor", global::Avalonia.Media.Color.FromUInt32(4282592537u));
            dictionary.Add("SnippetHandleFillColor", global::Avalonia.Media.Color.FromUInt32(4293650144u));
            dictionary.Add("WsFocusFillColor", global::Avalonia.Media.Color.FromUInt32(4292338664u));
            dictionary.Add("WsFocusBorderColor", global::Avalonia.Media.Color.FromUInt32(3696785031u));
            dictionary.Add("WsEmptySlotFillColor", global::Avalonia.Media.Color.FromUInt32(811500180u));
            // WsDragGhostFillColor is added here, earlier than in PopulateCozyDark. The order has
            // no effect on lookup, but it does mean the two method bodies cannot be compared line
            // by line.
            dictionary.Add("WsDragGhostFillColor", global::Avalonia.Media.Color.FromUInt32(1214153364u));
            dictionary.Add("WsEmptySlotOutlineColor", global::Avalonia.Media.Color.FromUInt32(2287895188u));
            dictionary.Add("WsSpaceGuideColor", global::Avalonia.Media.Color.FromUInt32(2019459732u));
            dictionary.Add("WsTimestampHeaderFillColor", global::Avalonia.Media.Color.FromUInt32(4292859335u));
            // WsTimestampHeaderBorderColor reuses the ChromeBorderColor value.
            dictionary.Add("WsTimestampHeaderBorderColor", global::Avalonia.Media.Color.FromUInt32(1724296853u));
            dictionary.Add("WsTimestampLabelColor", global::Avalonia.Media.Color.FromUInt32(4282592537u));
            dictionary.Add("WsSceneFillColor", global::Avalonia.Media.Color.FromUInt32(4294439658u));
            dictionary.Add("WsSceneBorderColor", global::Avalonia.Media.Color.FromUInt32(3361439117u));
            dictionary.Add("WsGridMajorDotColor", global::Avalonia.Media.Color.FromUInt32(1750626684u));
            dictionary.Add("WsGridMinorDotColor", global::Avalonia.Media.Color.FromUInt32(1079538044u));
            // The sixtieth entry, which keeps the count equal to the capacity reserved above.
            dictionary.Add("WsInvalidColor", global::Avalonia.Media.Color.FromUInt32(4288559924u));
        }
        /// <summary>
        /// Returns a new dictionary holding only the seven analytics colors from
        /// PopulateAnalyticsCozyDay. It does not include the CozyDay base palette. A caller that
        /// needs both must add them to one dictionary.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary BuildAnalyticsCozyDay(global::System.IServiceProvider serviceProvider)
        {
            var res = new global::Avalonia.Controls.ResourceDictionary();
            PopulateAnalyticsCozyDay(serviceProvider, res);
            return res;
        }
        /// <summary>
        /// Adds the seven analytics keys. Several values repeat colors from PopulateCozyDay: the
        /// primary series matches AccentDefaultColor there, and the secondary series matches
        /// TextAnnotationLinkColor. Adding this set to a dictionary already filled by
        /// PopulateCozyDay does not collide, because none of these keys appear there.
        /// </summary>
        public static void PopulateAnalyticsCozyDay(global::System.IServiceProvider serviceProvider, global::Avalonia.Controls.ResourceDictionary dictionary)
        {
            // Reserves room for the seven Add calls below. For example, after PopulateCozyDay has
            // filled a dictionary to 60 entries, this grows it to at least 67.
            dictionary.EnsureCapacity(dictionary.Count + 7);
            dictionary.Add("AnalyticsSeriesPrimaryColor", global::Avalonia.Media.Color.FromUInt32(4286603321u));
            dictionary.Add("AnalyticsSeriesSecondaryColor", global::Avalonia.Media.Color.FromUInt32(4283396233u));
            dictionary.Add("AnalyticsGraphEdgeColor", global::Avalonia.Media.Color.FromUInt32(4285360740u));
            // The status colors reuse values from this method: Status1 equals the graph edge
            // color, Status2 equals the primary series, and Status3 equals the secondary series.
            // Only Status4 has a value not used elsewhere in this set.
            dictionary.Add("AnalyticsStatus1Color", global::Avalonia.Media.Color.FromUInt32(4285360740u));
            dictionary.Add("AnalyticsStatus2Color", global::Avalonia.Media.Color.FromUInt32(4286603321u));
            dictionary.Add("AnalyticsStatus3Color", global::Avalonia.Media.Color.FromUInt32(4283396233u));
            dictionary.Add("AnalyticsStatus4Color", global::Avalonia.Media.Color.FromUInt32(4282276979u));
        }
        /// <summary>
        /// Returns a new dictionary holding only the ten semantic analytics colors from
        /// PopulateAnalyticsSemanticsLight.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary BuildAnalyticsSemanticsLight(global::System.IServiceProvider serviceProvider)
        {
            var res = new global::Avalonia.Controls.ResourceDictionary();
            PopulateAnalyticsSemanticsLight(serviceProvider, res);
            return res;
        }
        /// <summary>
        /// Adds ten analytics keys for positive, negative, neutral and caution states, a tag
        /// fallback, four role colors and an empty-cell color. None of these keys overlap with the
        /// other Populate methods in this class, so this set can be merged with any of them without
        /// a duplicate-key failure.
        /// </summary>
        public static void PopulateAnalyticsSemanticsLight(global::System.IServiceProvider serviceProvider, global::Avalonia.Controls.ResourceDictionary dictionary)
        {
            // Reserves room for exactly the ten Add calls below.
            dictionary.EnsureCapacity(dictionary.Count + 10);
            dictionary.Add("AnalyticsPositiveColor", global::Avalonia.Media.Color.FromUInt32(4283400006u));
            dictionary.Add("AnalyticsNegativeColor", global::Avalonia.Media.Color.FromUInt32(4289285949u));
            dictionary.Add("AnalyticsNeutralColor", global::Avalonia.Media.Color.FromUInt32(4285491036u));
            dictionary.Add("AnalyticsCautionColor", global::Avalonia.Media.Color.FromUInt32(4287194920u));
            dictionary.Add("AnalyticsTagFallbackColor", global::Avalonia.Media.Color.FromUInt32(4284904543u));
            dictionary.Add("AnalyticsRolePlantColor", global::Avalonia.Media.Color.FromUInt32(4287326762u));
            dictionary.Add("AnalyticsRoleRevealColor", global::Avalonia.Media.Color.FromUInt32(4282152819u));
            dictionary.Add("AnalyticsRoleMisdirectColor", global::Avalonia.Media.Color.FromUInt32(4288234803u));
            dictionary.Add("AnalyticsRolePayoffColor", global::Avalonia.Media.Color.FromUInt32(4283332168u));
            // This is the only entry in the method whose value is below the fully-opaque range of
            // the alpha byte, so empty cells draw with partial transparency.
            dictionary.Add("AnalyticsEmptyCellColor", global::Avalonia.Media.Color.FromUInt32(477063004u));
        }
        /// <summary>
        /// Adds the same seven keys as PopulateAnalyticsCozyDay but with different values. The two
        /// methods are alternatives for the same lookups, and calling both on one dictionary makes
        /// the second call throw on its first Add.
        /// </summary>
        public static void PopulateAnalyticsDark(global::System.IServiceProvider serviceProvider, global::Avalonia.Controls.ResourceDictionary dictionary)
        {
            // Reserves room for the seven Add calls below, matching PopulateAnalyticsCozyDay.
            dictionary.EnsureCapacity(dictionary.Count + 7);
            dictionary.Add("AnalyticsSeriesPrimaryColor", global::Avalonia.Media.Color.FromUInt32(4285501869u));
            dictionary.Add("AnalyticsSeriesSecondaryColor", global::Avalonia.Media.Color.FromUInt32(4286351008u));
            dictionary.Add("AnalyticsGraphEdgeColor", global::Avalonia.Media.Color.FromUInt32(4285035901u));
            // As in the CozyDay set, Status1 repeats the graph edge color. Status3 below repeats
            // the primary series color, while Status2 and Status4 have values of their own.
            dictionary.Add("AnalyticsStatus1Color", global::Avalonia.Media.Color.FromUInt32(4285035901u));
            dictionary.Add("AnalyticsStatus2Color", global::Avalonia.Media.Color.FromUInt32(4284710804u));
            dictionary.Add("AnalyticsStatus3Color", global::Avalonia.Media.Color.FromUInt32(4285501869u));
            dictionary.Add("AnalyticsStatus4Color", global::Avalonia.Media.Color.FromUInt32(4286021539u));
        }
    }
}
