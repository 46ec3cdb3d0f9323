/*
 * Fills a caller-supplied Avalonia ResourceDictionary with theme resources keyed by string. It
 * adds 96 entries whose values are built lazily by the static Build_1 to Build_96 methods of
 * XamlClosure_78, and two CornerRadius values that are stored directly. The method wraps the
 * service provider in a XamlIlContext and puts the dictionary on that context's parent stack while
 * the entries go in. It then pops the dictionary and completes the context's name scope. Every
 * deferred factory is handed the same context, so each builder runs only when its key is first
 * resolved.
 */
namespace CompiledAvaloniaXaml {
    #nullable disable
    public partial class bdz
    {
        /// <summary>
        /// Mutates resourceDictionary in place and returns nothing. Both arguments are expected to
        /// be non-null. With a null dictionary the capacity step below is skipped, and the first
        /// AddDeferred call then throws NullReferenceException. The method is unsafe because every
        /// entry takes the address of a static builder method as a raw function pointer. Calling it
        /// again on the same dictionary registers the same 98 keys a second time, so the result
        /// depends on how ResourceDictionary treats repeated keys.
        /// </summary>
        public static unsafe void abus(global::System.IServiceProvider serviceProvider, Avalonia.Controls.ResourceDictionary resourceDictionary)
        {
            // The context is typed to ResourceDictionary and wraps the incoming service provider,
            // so services the caller supplied stay reachable through it. The object array seeds
            // the context with bkh.Singleton as its only preloaded element. The string is the base
            // URI that identifies the source markup for this resource set. The deferred factories
            // built below all receive this one instance, so its state at the moment each factory
            // is created is what its builder later works with.
            XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> __parentContext = new XamlIlContext.Context<Avalonia.Controls.ResourceDictionary>(serviceProvider, new object[] { bkh.Singleton }, "avares://Elvoro.AvaloniaUI/Themes/Palettes/FluentOverridesShared.axaml");
            // The root object is the dictionary itself, not a control or window. Any builder that
            // asks the context for its root therefore gets this ResourceDictionary.
            __parentContext.RootObject = resourceDictionary;
            // The intermediate root is set to the same dictionary, so both root lookups on the
            // context agree. Nothing in this method changes either value afterwards.
            __parentContext.IntermediateRoot = resourceDictionary;
            // __meta1 and __mrRoot both alias the incoming dictionary. __mrRoot feeds the adds
            // below, and __meta1 is checked again after the adds for name scope attachment.
            global::Avalonia.Controls.ResourceDictionary __meta1 = resourceDictionary;
            var __mrRoot = __meta1;
            // The push must come before the AddDeferred calls. Each deferred factory reads the
            // context's parent stack when it is created. With the dictionary on the stack, it is
            // among the parents a builder sees when it later resolves resources. If the push came
            // after the adds, the factories would capture a stack without this dictionary. The
            // matching PopParent near the end of the method keeps the stack balanced.
            __parentContext.PushParent(  __meta1)
            ;
            // __meta2 is the reference every entry is added through. It points to the same object
            // as resourceDictionary, so each add lands in the caller's dictionary.
            global::Avalonia.Controls.ResourceDictionary __meta2 = __mrRoot;
             Avalonia.Controls.ResourceDictionary __meta3;
            // The as-cast succeeds for any non-null dictionary, because __meta2 is already typed
            // as ResourceDictionary. It only fails when the argument was null, and in that case
            // the capacity reservation is skipped.
            if ((__meta3 = __meta2 as global::Avalonia.Controls.ResourceDictionary) != null) {
                // Reserves room for exactly the entries this method adds: 96 AddDeferred calls
                // plus 2 direct Add calls, 98 in total. The reservation is on top of whatever is
                // already stored. For example, a dictionary already holding 10 entries is sized
                // for 108, so storage grows at most once instead of repeatedly during the adds. If
                // entries are added to or removed from this method, this count should change with
                // them.
                __meta3.EnsureCapacity((int)( __meta3.Count + 98));
            }
            // Each AddDeferred stores a factory rather than a value.
            // DeferredTransformationFactoryV3<object> receives two things: the address of a static
            // builder, cast to nint, that takes an IServiceProvider and returns object, and the
            // shared context. The builder runs when the key is first resolved, not now. Keys and
            // builder numbers advance together from Build_1 here to Build_54 for the focus stroke
            // keys.
            __meta2.AddDeferred("ApplicationPageBackgroundThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_1, __parentContext));
            __meta2.AddDeferred("LayerFillColorDefaultBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_2, __parentContext));
            __meta2.AddDeferred("LayerFillColorAltBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_3, __parentContext));
            __meta2.AddDeferred("LayerOnAcrylicFillColorDefaultBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_4, __parentContext));
            __meta2.AddDeferred("SceneBackgroundFillColorDefaultBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_5, __parentContext));
            __meta2.AddDeferred("SceneBackgroundFillColorSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_6, __parentContext));
            __meta2.AddDeferred("SolidBackgroundFillColorBaseBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_7, __parentContext));
            __meta2.AddDeferred("SolidBackgroundFillColorSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_8, __parentContext));
            __meta2.AddDeferred("SolidBackgroundFillColorTertiaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_9, __parentContext));
            __meta2.AddDeferred("SolidBackgroundFillColorQuarternaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_10, __parentContext));
            // The card keys use Build_11 and Build_12. A lookup must match a key string exactly,
            // so renaming a key here breaks every consumer that asks for the old name, even though
            // the builder itself is unchanged.
            __meta2.AddDeferred("CardBackgroundFillColorDefaultBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_11, __parentContext));
            __meta2.AddDeferred("CardStrokeColorDefaultBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_12, __parentContext));
            __meta2.AddDeferred("SubtleFillColorTransparentBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_13, __parentContext));
            __meta2.AddDeferred("SubtleFillColorSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_14, __parentContext));
            __meta2.AddDeferred("SubtleFillColorTertiaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_15, __parentContext));
            __meta2.AddDeferred("SubtleFillColorDisabledBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_16, __parentContext));
            // The six control fill keys run from Build_17 to Build_22, and the two control stroke
            // keys that follow use Build_23 and Build_24. Each key gets its own factory, so
            // resolving one key never triggers the builder of a neighbouring key.
            __meta2.AddDeferred("ControlFillColorDefaultBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_17, __parentContext));
            __meta2.AddDeferred("ControlFillColorSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_18, __parentContext));
            __meta2.AddDeferred("ControlFillColorTertiaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_19, __parentContext));
            __meta2.AddDeferred("ControlFillColorDisabledBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_20, __parentContext));
            __meta2.AddDeferred("ControlFillColorInputActiveBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_21, __parentContext));
            __meta2.AddDeferred("ControlFillColorTransparentBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_22, __parentContext));
            __meta2.AddDeferred("ControlStrokeColorDefaultBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_23, __parentContext));
            __meta2.AddDeferred("ControlStrokeColorSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_24, __parentContext));
            // The text fill keys use Build_25 to Build_29. Because values are created on demand, a
            // builder that fails only raises its error when its key is first resolved, not when
            // this method runs.
            __meta2.AddDeferred("TextFillColorPrimaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_25, __parentContext));
            __meta2.AddDeferred("TextFillColorSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_26, __parentContext));
            __meta2.AddDeferred("TextFillColorTertiaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_27, __parentContext));
            __meta2.AddDeferred("TextFillColorDisabledBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_28, __parentContext));
            __meta2.AddDeferred("TextFillColorInverseBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_29, __parentContext));
            // The accent fill keys use Build_30 to Build_33. The text-on-accent keys that follow
            // use Build_34 to Build_37. Each is a separate deferred entry with its own builder
            // pointer.
            __meta2.AddDeferred("AccentFillColorDefaultBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_30, __parentContext));
            __meta2.AddDeferred("AccentFillColorSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_31, __parentContext));
            __meta2.AddDeferred("AccentFillColorTertiaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_32, __parentContext));
            __meta2.AddDeferred("AccentFillColorDisabledBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_33, __parentContext));
            __meta2.AddDeferred("TextOnAccentFillColorPrimaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_34, __parentContext));
            __meta2.AddDeferred("TextOnAccentFillColorSecondaryBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_35, __parentContext));
            __meta2.AddDeferred("TextOnAccentFillColorDisabledBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_36, __parentContext));
            __meta2.AddDeferred("TextOnAccentFillColorSelectedTextBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_37, __parentContext));
            // The ComboBox drop-down keys use Build_38 to Build_44.
            // ComboBoxDropDownBackgroundPressed and ComboBoxDropDownBackgroundPointerPressed are
            // distinct strings with distinct builders, Build_40 and Build_41. A lookup gets
            // whichever one it names exactly.
            __meta2.AddDeferred("ComboBoxDropDownBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_38, __parentContext));
            __meta2.AddDeferred("ComboBoxDropDownBackgroundPointerOver", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_39, __parentContext));
            __meta2.AddDeferred("ComboBoxDropDownBackgroundPressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_40, __parentContext));
            __meta2.AddDeferred("ComboBoxDropDownBackgroundPointerPressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_41, __parentContext));
            __meta2.AddDeferred("ComboBoxDropDownBorderBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_42, __parentContext));
            __meta2.AddDeferred("ComboBoxDropDownForeground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_43, __parentContext));
            __meta2.AddDeferred("ComboBoxDropDownGlyphForeground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_44, __parentContext));
            // The flyout and menu keys use Build_45 to Build_49. All of these factories captured
            // the context while the dictionary was on its parent stack.
            __meta2.AddDeferred("FlyoutPresenterBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_45, __parentContext));
            __meta2.AddDeferred("FlyoutBorderThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_46, __parentContext));
            __meta2.AddDeferred("MenuFlyoutPresenterBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_47, __parentContext));
            __meta2.AddDeferred("MenuFlyoutPresenterBorderBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_48, __parentContext));
            __meta2.AddDeferred("MenuBarBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_49, __parentContext));
            // The tooltip keys use Build_50 to Build_52. As with every deferred entry, the builder
            // runs against a service provider derived from the shared context and the provider
            // supplied at resolution time.
            __meta2.AddDeferred("ToolTipBackgroundBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_50, __parentContext));
            __meta2.AddDeferred("ToolTipBorderBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_51, __parentContext));
            __meta2.AddDeferred("ToolTipForegroundBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_52, __parentContext));
            // The two focus stroke keys use Build_53 and Build_54. They are the last deferred
            // entries before the two directly stored corner radius values, which take no builder
            // number.
            __meta2.AddDeferred("FocusStrokeColorOuterBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_53, __parentContext));
            __meta2.AddDeferred("FocusStrokeColorInnerBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_54, __parentContext));
            ((global::System.Collections.Generic.IDictionary<global::System.Object,global::System.Object>)__meta2).Add((global::System.Object)"ControlCornerRadius", (object)new global::Avalonia.CornerRadius((double)6, (double)6, (double)6, (double)6));
            ((global::System.Collections.Generic.IDictionary<global::System.Object,global::System.Object>)__meta2).Add((global::System.Object)"OverlayCornerRadius", (object)new global::Avalonia.CornerRadius((double)8, (double)8, (double)8, (double)8));
            // Builder numbering resumes at Build_55. ButtonDangerBrush is the 57th entry added (54
            // deferred entries, then 2 radius entries, then this one), yet it uses Build_55. Keys
            // pair with builders through the function pointer written on the same line, not
            // through their position. An inserted entry needs its own pointer, and the reserved
            // count must change with it.
            __meta2.AddDeferred("ButtonDangerBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_55, __parentContext));
            __meta2.AddDeferred("ButtonGreenBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_56, __parentContext));
            // The three system fill keys use Build_57 to Build_59. They are stored as independent
            // deferred entries, like the button keys before them.
            __meta2.AddDeferred("SystemFillColorCriticalBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_57, __parentContext));
            __meta2.AddDeferred("SystemFillColorCautionBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_58, __parentContext));
            __meta2.AddDeferred("SystemFillColorSuccessBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_59, __parentContext));
            // The scroll bar block runs from Build_60 to Build_79. It covers the background,
            // border, thumb, track and panning keys, each with pointer-over, pressed or disabled
            // variants. Every variant is a separate key with its own builder, so styles that
            // switch between states look up a different entry for each state.
            __meta2.AddDeferred("ScrollBarBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_60, __parentContext));
            __meta2.AddDeferred("ScrollBarBackgroundPointerOver", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_61, __parentContext));
            __meta2.AddDeferred("ScrollBarBackgroundDisabled", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_62, __parentContext));
            __meta2.AddDeferred("ScrollBarBorderBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_63, __parentContext));
            __meta2.AddDeferred("ScrollBarBorderBrushPointerOver", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_64, __parentContext));
            __meta2.AddDeferred("ScrollBarBorderBrushDisabled", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_65, __parentContext));
            __meta2.AddDeferred("ScrollBarThumbBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_66, __parentContext));
            __meta2.AddDeferred("ScrollBarThumbFillPointerOver", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_67, __parentContext));
            __meta2.AddDeferred("ScrollBarThumbFillPressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_68, __parentContext));
            __meta2.AddDeferred("ScrollBarThumbFillDisabled", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_69, __parentContext));
            __meta2.AddDeferred("ScrollBarThumbBorderBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_70, __parentContext));
            // The track fill keys use Build_71 to Build_73. The two track theme keys that follow
            // use Build_74 and Build_75.
            __meta2.AddDeferred("ScrollBarTrackFill", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_71, __parentContext));
            __meta2.AddDeferred("ScrollBarTrackFillPointerOver", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_72, __parentContext));
            __meta2.AddDeferred("ScrollBarTrackFillDisabled", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_73, __parentContext));
            __meta2.AddDeferred("ScrollBarTrackBackgroundThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_74, __parentContext));
            __meta2.AddDeferred("ScrollBarTrackBorderThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_75, __parentContext));
            // The panning keys use Build_76 to Build_79. ScrollBarPanningThumbBackgroundDisabled,
            // on Build_79, closes the non-button scroll bar entries.
            __meta2.AddDeferred("ScrollBarPanningBackgroundThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_76, __parentContext));
            __meta2.AddDeferred("ScrollBarPanningBorderThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_77, __parentContext));
            __meta2.AddDeferred("ScrollBarPanningThumbBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_78, __parentContext));
            __meta2.AddDeferred("ScrollBarPanningThumbBackgroundDisabled", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_79, __parentContext));
            // The scroll bar button keys use Build_80 to Build_94. They cover background, border
            // and foreground for the normal, pointer-over, pressed and disabled states. The
            // foreground and themed pointer-over or pressed keys follow the basic background and
            // border keys in the numbering.
            __meta2.AddDeferred("ScrollBarButtonBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_80, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonBackgroundPointerOver", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_81, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonBackgroundPressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_82, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonBackgroundDisabled", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_83, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonBorderBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_84, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonBorderBrushPointerOver", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_85, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonBorderBrushPressed", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_86, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonBorderBrushDisabled", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_87, __parentContext));
            // The themed button keys use Build_88 to Build_94. They sit in the same dictionary as
            // the plain ScrollBarButton keys above, so both naming forms resolve independently.
            __meta2.AddDeferred("ScrollBarButtonForegroundThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_88, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonPointerOverForegroundThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_89, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonPressedForegroundThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_90, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonPointerOverBackgroundThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_91, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonPointerOverBorderThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_92, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonPressedBackgroundThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_93, __parentContext));
            __meta2.AddDeferred("ScrollBarButtonPressedBorderThemeBrush", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_94, __parentContext));
            // The last two deferred keys are ScrollViewerScrollBarSeparatorBackground, on
            // Build_95, and ScrollViewerScrollBarsSeparatorBackground, on Build_96. They differ by
            // one letter and are separate entries. Build_96 is the final builder, so the total
            // matches the 96 deferred entries counted in the capacity reservation.
            __meta2.AddDeferred("ScrollViewerScrollBarSeparatorBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_95, __parentContext));
            __meta2.AddDeferred("ScrollViewerScrollBarsSeparatorBackground", Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::System.Object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_78.Build_96, __parentContext));
            // Removes the dictionary pushed before the adds and returns the parent stack to its
            // initial state. The factories already created keep the parents they read at creation
            // time, so popping here does not take the dictionary away from their later builds.
            __parentContext.PopParent();
             Avalonia.StyledElement __meta4;
            // The name scope is attached to the root only when the root is a StyledElement. The
            // dictionary is typed as ResourceDictionary, so the cast goes through object.
            if ((__meta4 = (object)__meta1 as global::Avalonia.StyledElement) != null) {
                // Stores the context's name scope on the element, so names registered in the
                // context can be found from that element.
                Avalonia.Controls.NameScope.SetNameScope( __meta4, __parentContext.AvaloniaNameScope);
            }
            // Completes the context's name scope whether or not it was attached above. This runs
            // after the pop, as the final step, once all entries are registered.
            __parentContext.AvaloniaNameScope.Complete();
        }
    }
    #nullable restore
}
