/*
 * Builds a ResourceDictionary that holds six theme variants, loaded from the AppThemes.axaml
 * resource. abtf creates an empty dictionary and passes it to abte, which fills it in place. abte
 * keeps one XamlIlContext for the whole run. The context's parent stack holds the root first, then
 * each variant dictionary in turn while that variant's eight merged dictionaries are built. Each
 * variant dictionary gets its theme-variant key on itself and is then added to the root's
 * ThemeDictionaries under that same key.
 */
namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class bdz
    {
        /// <summary>
        /// Fills the caller's newt instead of creating a dictionary, so the caller keeps ownership
        /// of the instance. root is handed to the context below.
        /// </summary>
        public static void abte(global::System.IServiceProvider root, global::Avalonia.Controls.ResourceDictionary newt)
        {
            // The context is typed on ResourceDictionary and receives root, an object array
            // holding bjx.Singleton, and the source URI of the XAML it stands for.
            var cv = new XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(root, new object[] { bjx.Singleton }, @"avares://Elvoro.AvaloniaUI/Themes/Palettes/AppThemes.axaml");

            // This is a local function rather than one stored provider because each call builds a
            // new root service provider from cv. A helper called after a PushParent therefore gets
            // a provider made while that variant dictionary is on top of the stack.
            global::System.IServiceProvider Provider() =>
                global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(cv);

            // Both root fields point at newt, so the context treats the caller's dictionary as the
            // object being loaded.
            cv.RootObject = newt;
            cv.IntermediateRoot = newt;
            // This push is matched by the final PopParent. Each variant push in between is popped
            // before the next variant starts, keeping the stack balanced.
            cv.PushParent(newt);

            var cozyDark = new global::Avalonia.Controls.ResourceDictionary();
            cv.PushParent(cozyDark);
            // Slots one, two, five, six and seven (abul, abun, abut, abuv, abux) repeat in all six
            // variants, and slots three and eight differ per variant. Slot four is abur here, in
            // Dark and in SolarizedDark, and abvd in the other three.
            cozyDark.MergedDictionaries.Add(abul(Provider()));
            cozyDark.MergedDictionaries.Add(abun(Provider()));
            cozyDark.MergedDictionaries.Add(abup(Provider()));
            cozyDark.MergedDictionaries.Add(abur(Provider()));
            cozyDark.MergedDictionaries.Add(abut(Provider()));
            cozyDark.MergedDictionaries.Add(abuv(Provider()));
            cozyDark.MergedDictionaries.Add(abux(Provider()));
            cozyDark.MergedDictionaries.Add(abuz(Provider()));
            ((global::Avalonia.Controls.IThemeVariantProvider)cozyDark).Key = global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.CozyDark;
            // The key is set before this pop, so the dictionary already carries the key it is
            // stored under on the next line.
            cv.PopParent();
            // The same AppThemeVariants value is used as the lookup key, so the variant's own key
            // and its dictionary entry always agree.
            newt.ThemeDictionaries.Add(global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.CozyDark, cozyDark);

            var cozyDay = new global::Avalonia.Controls.ResourceDictionary();
            cv.PushParent(cozyDay);
            // Same eight-slot pattern as CozyDark, with abvb and abvf as this variant's own
            // entries and abvd in slot four.
            cozyDay.MergedDictionaries.Add(abul(Provider()));
            cozyDay.MergedDictionaries.Add(abun(Provider()));
            cozyDay.MergedDictionaries.Add(abvb(Provider()));
            cozyDay.MergedDictionaries.Add(abvd(Provider()));
            cozyDay.MergedDictionaries.Add(abut(Provider()));
            cozyDay.MergedDictionaries.Add(abuv(Provider()));
            cozyDay.MergedDictionaries.Add(abux(Provider()));
            cozyDay.MergedDictionaries.Add(abvf(Provider()));
            ((global::Avalonia.Controls.IThemeVariantProvider)cozyDay).Key = global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.CozyDay;
            cv.PopParent();
            newt.ThemeDictionaries.Add(global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.CozyDay, cozyDay);

            var dark = new global::Avalonia.Controls.ResourceDictionary();
            cv.PushParent(dark);
            dark.MergedDictionaries.Add(abul(Provider()));
            dark.MergedDictionaries.Add(abun(Provider()));
            dark.MergedDictionaries.Add(abvh(Provider()));
            dark.MergedDictionaries.Add(abur(Provider()));
            dark.MergedDictionaries.Add(abut(Provider()));
            dark.MergedDictionaries.Add(abuv(Provider()));
            dark.MergedDictionaries.Add(abux(Provider()));
            dark.MergedDictionaries.Add(abvj(Provider()));
            ((global::Avalonia.Controls.IThemeVariantProvider)dark).Key = global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.Dark;
            cv.PopParent();
            newt.ThemeDictionaries.Add(global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.Dark, dark);

            var day = new global::Avalonia.Controls.ResourceDictionary();
            cv.PushParent(day);
            day.MergedDictionaries.Add(abul(Provider()));
            day.MergedDictionaries.Add(abun(Provider()));
            day.MergedDictionaries.Add(abvl(Provider()));
            day.MergedDictionaries.Add(abvd(Provider()));
            day.MergedDictionaries.Add(abut(Provider()));
            day.MergedDictionaries.Add(abuv(Provider()));
            day.MergedDictionaries.Add(abux(Provider()));
            day.MergedDictionaries.Add(abvn(Provider()));
            ((global::Avalonia.Controls.IThemeVariantProvider)day).Key = global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.Day;
            cv.PopParent();
            newt.ThemeDictionaries.Add(global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.Day, day);

            var solarizedDark = new global::Avalonia.Controls.ResourceDictionary();
            cv.PushParent(solarizedDark);
            solarizedDark.MergedDictionaries.Add(abul(Provider()));
            solarizedDark.MergedDictionaries.Add(abun(Provider()));
            solarizedDark.MergedDictionaries.Add(abvp(Provider()));
            solarizedDark.MergedDictionaries.Add(abur(Provider()));
            solarizedDark.MergedDictionaries.Add(abut(Provider()));
            solarizedDark.MergedDictionaries.Add(abuv(Provider()));
            solarizedDark.MergedDictionaries.Add(abux(Provider()));
            solarizedDark.MergedDictionaries.Add(abvr(Provider()));
            ((global::Avalonia.Controls.IThemeVariantProvider)solarizedDark).Key = global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.SolarizedDark;
            cv.PopParent();
            newt.ThemeDictionaries.Add(global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.SolarizedDark, solarizedDark);

            var solarizedLight = new global::Avalonia.Controls.ResourceDictionary();
            cv.PushParent(solarizedLight);
            solarizedLight.MergedDictionaries.Add(abul(Provider()));
            solarizedLight.MergedDictionaries.Add(abun(Provider()));
            solarizedLight.MergedDictionaries.Add(abvt(Provider()));
            solarizedLight.MergedDictionaries.Add(abvd(Provider()));
            solarizedLight.MergedDictionaries.Add(abut(Provider()));
            solarizedLight.MergedDictionaries.Add(abuv(Provider()));
            solarizedLight.MergedDictionaries.Add(abux(Provider()));
            solarizedLight.MergedDictionaries.Add(abvv(Provider()));
            ((global::Avalonia.Controls.IThemeVariantProvider)solarizedLight).Key = global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.SolarizedLight;
            cv.PopParent();
            newt.ThemeDictionaries.Add(global::Elvoro.AvaloniaUI.Themes.AppThemeVariants.SolarizedLight, solarizedLight);

            // Pops newt, balancing the push made before the first variant.
            cv.PopParent();
            // Runs only after all six variants are in place, closing the name scope once nothing
            // more will be added.
            cv.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Convenience entry that needs only the service provider and returns a newly filled
        /// dictionary.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary abtf(global::System.IServiceProvider root)
        {
            var xamlExpression1 = new global::Avalonia.Controls.ResourceDictionary();
            // Fills xamlExpression1 in place; abte returns nothing, so the same instance is what
            // gets returned.
            abte(root, xamlExpression1);
            return xamlExpression1;
        }
    }
}
