#pragma warning disable 1591
namespace CompiledAvaloniaXaml
{
    public partial class bdz
    {
        private partial class XamlClosure_77
        {
            /// <summary>
            /// Builds a brush that tracks TextFillPrimaryColor. Build_63 through Build_68 and
            /// Build_70 through Build_72 use the same key. None of these methods calls another, so
            /// changing the key in one affects only the brush that method returns.
            /// </summary>
            public static object Build_62(global::System.IServiceProvider serviceProvider)
            {
                // The context built from serviceProvider is the object later handed to
                // ProvideValue, so the parent stack and target property set on it are what the
                // resource extension sees.
                var ctx = CreateContext(serviceProvider);
                // A fresh brush is made on every call. Calling Build_62 twice yields two distinct
                // brushes, each with its own binding, so no two callers share a brush.
                var _resourceInclude6 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance60 = _resourceInclude6;
                // The brush must be on the context's parent stack before ProvideValue runs, which
                // gives the dynamic resource lookup an object to start from. Moving this push
                // below ProvideValue would hand the extension a context without the brush.
                ctx.PushParent(_parentInstance60);
                // This is the same object as _resourceInclude6 and _parentInstance60, so the Bind
                // below acts on the brush that is returned.
                global::Avalonia.Media.SolidColorBrush _resourceInclude6Sub1 = (_parentInstance60);
                var _dynamicResource1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                // Setting the target property tells the extension it is producing a value for the
                // brush's Color property. It has to happen before ProvideValue reads the context.
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding1 = _dynamicResource1.ProvideValue(ctx);
                // Resetting to null right after ProvideValue keeps this target property from
                // applying to anything later resolved through the same context.
                ctx.ProvideTargetProperty = null;
                // Binding, rather than assigning a fixed Color, makes the brush pick up a new
                // value whenever the resource behind the key changes. The brush is therefore not
                // tied to the color present at build time.
                _resourceInclude6Sub1.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding1);
                // Pops the brush pushed above, keeping pushes and pops paired. This runs only
                // after Bind, so if ProvideValue or Bind throws, the pop and the reset of the
                // target property are skipped for this context.
                ctx.PopParent();
                // Returns the brush itself, not the binding, typed as object, so callers cast it
                // to use it as a brush.
                return _resourceInclude6;
            }
            /// <summary>
            /// Runs the same sequence as Build_62 with the same TextFillPrimaryColor key. Only its
            /// local names differ, so the two produce equivalent but independent brushes.
            /// </summary>
            public static object Build_63(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude11 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance61 = _resourceInclude11;
                ctx.PushParent(_parentInstance61);
                global::Avalonia.Media.SolidColorBrush _resourceInclude11Sub2 = (_parentInstance61);
                // The key string must equal the resource's key as written. Renaming the resource
                // without changing this literal leaves the brush bound to a key that no longer
                // matches.
                var _dynamicResource2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding2 = _dynamicResource2.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude11Sub2.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding2);
                ctx.PopParent();
                return _resourceInclude11;
            }
            /// <summary>
            /// Build_64 repeats the TextFillPrimaryColor pattern. Editing the key here changes only
            /// the brush this method returns.
            /// </summary>
            public static object Build_64(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude17 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance62 = _resourceInclude17;
                // This push and the pop further down bracket both the extension call and the Bind,
                // so the parent stack ends at the depth it had before the call.
                ctx.PushParent(_parentInstance62);
                global::Avalonia.Media.SolidColorBrush _resourceInclude17Sub3 = (_parentInstance62);
                var _dynamicResource3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding3 = _dynamicResource3.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude17Sub3.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding3);
                ctx.PopParent();
                return _resourceInclude17;
            }
            /// <summary>
            /// Build_65, the fourth TextFillPrimaryColor factory, keeps the push, provide, bind,
            /// pop order. That order matters because ProvideValue reads both the parent stack and
            /// the target property.
            /// </summary>
            public static object Build_65(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude23 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance63 = _resourceInclude23;
                ctx.PushParent(_parentInstance63);
                global::Avalonia.Media.SolidColorBrush _resourceInclude23Sub4 = (_parentInstance63);
                var _dynamicResource4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                // ColorProperty is the only property set on the brush, so other brush properties
                // such as Opacity keep their defaults.
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding4 = _dynamicResource4.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude23Sub4.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding4);
                ctx.PopParent();
                return _resourceInclude23;
            }
            /// <summary>
            /// Build_66 builds another TextFillPrimaryColor brush. Changing its key would make it
            /// diverge from the nine other factories that use that key.
            /// </summary>
            public static object Build_66(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude29 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance64 = _resourceInclude29;
                ctx.PushParent(_parentInstance64);
                global::Avalonia.Media.SolidColorBrush _resourceInclude29Sub5 = (_parentInstance64);
                var _dynamicResource5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding5 = _dynamicResource5.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                // The value from ProvideValue goes straight to Bind without being inspected, so
                // whatever the extension returns for the key becomes the source of Color.
                _resourceInclude29Sub5.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding5);
                ctx.PopParent();
                return _resourceInclude29;
            }
            /// <summary>
            /// Build_67 mirrors Build_62 with TextFillPrimaryColor. A brush for a different key
            /// would copy the same steps with a new literal.
            /// </summary>
            public static object Build_67(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude35 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance65 = _resourceInclude35;
                ctx.PushParent(_parentInstance65);
                global::Avalonia.Media.SolidColorBrush _resourceInclude35Sub6 = (_parentInstance65);
                var _dynamicResource6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding6 = _dynamicResource6.ProvideValue(ctx);
                // The target property is cleared before Bind, so Bind runs with no target property
                // set on the context.
                ctx.ProvideTargetProperty = null;
                _resourceInclude35Sub6.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding6);
                ctx.PopParent();
                return _resourceInclude35;
            }
            /// <summary>
            /// Build_68 ends the first run of TextFillPrimaryColor factories; the next method
            /// switches to the disabled-text key.
            /// </summary>
            public static object Build_68(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude40 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance66 = _resourceInclude40;
                ctx.PushParent(_parentInstance66);
                global::Avalonia.Media.SolidColorBrush _resourceInclude40Sub7 = (_parentInstance66);
                var _dynamicResource7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding7 = _dynamicResource7.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude40Sub7.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding7);
                ctx.PopParent();
                return _resourceInclude40;
            }
            /// <summary>
            /// Build_69 is the first factory bound to TextFillDisabledColor, which Build_73,
            /// Build_77, Build_81 and Build_86 also use. These are interleaved with other keys
            /// rather than grouped.
            /// </summary>
            public static object Build_69(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude45 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance67 = _resourceInclude45;
                ctx.PushParent(_parentInstance67);
                global::Avalonia.Media.SolidColorBrush _resourceInclude45Sub8 = (_parentInstance67);
                // This literal is the only thing that sets a disabled-text brush apart from the
                // primary-text ones; every other step is identical.
                var _dynamicResource8 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding8 = _dynamicResource8.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude45Sub8.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding8);
                ctx.PopParent();
                return _resourceInclude45;
            }
            /// <summary>
            /// Build_70 returns to TextFillPrimaryColor after the single disabled-color brush, as
            /// do Build_71 and Build_72.
            /// </summary>
            public static object Build_70(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude51 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance68 = _resourceInclude51;
                ctx.PushParent(_parentInstance68);
                global::Avalonia.Media.SolidColorBrush _resourceInclude51Sub9 = (_parentInstance68);
                var _dynamicResource9 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding9 = _dynamicResource9.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude51Sub9.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding9);
                ctx.PopParent();
                return _resourceInclude51;
            }
            /// <summary>
            /// Build_71 is another TextFillPrimaryColor brush, and its binding is already attached
            /// when the method returns.
            /// </summary>
            public static object Build_71(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude57 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance69 = _resourceInclude57;
                ctx.PushParent(_parentInstance69);
                global::Avalonia.Media.SolidColorBrush _resourceInclude57Sub10 = (_parentInstance69);
                var _dynamicResource10 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding10 = _dynamicResource10.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude57Sub10.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding10);
                ctx.PopParent();
                return _resourceInclude57;
            }
            /// <summary>
            /// Build_72 is the last TextFillPrimaryColor factory. After it the keys alternate among
            /// disabled, chrome, secondary and tertiary colors.
            /// </summary>
            public static object Build_72(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude63 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance70 = _resourceInclude63;
                ctx.PushParent(_parentInstance70);
                global::Avalonia.Media.SolidColorBrush _resourceInclude63Sub11 = (_parentInstance70);
                var _dynamicResource11 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding11 = _dynamicResource11.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude63Sub11.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding11);
                ctx.PopParent();
                return _resourceInclude63;
            }
            /// <summary>
            /// Build_73 binds to TextFillDisabledColor, the second of five such factories.
            /// </summary>
            public static object Build_73(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude68 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance71 = _resourceInclude68;
                ctx.PushParent(_parentInstance71);
                global::Avalonia.Media.SolidColorBrush _resourceInclude68Sub12 = (_parentInstance71);
                var _dynamicResource12 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding12 = _dynamicResource12.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude68Sub12.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding12);
                ctx.PopParent();
                return _resourceInclude68;
            }
            /// <summary>
            /// Build_74 starts the ChromeTextPrimaryColor group. The group runs through Build_76
            /// and continues from Build_78 to Build_80 after one disabled-color brush.
            /// </summary>
            public static object Build_74(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude73 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance72 = _resourceInclude73;
                ctx.PushParent(_parentInstance72);
                global::Avalonia.Media.SolidColorBrush _resourceInclude73Sub13 = (_parentInstance72);
                // ChromeTextPrimaryColor is a different key from TextFillPrimaryColor, so these
                // brushes follow that resource even when both keys hold the same color.
                var _dynamicResource13 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ChromeTextPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding13 = _dynamicResource13.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude73Sub13.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding13);
                ctx.PopParent();
                return _resourceInclude73;
            }
            /// <summary>
            /// Build_75 is the second ChromeTextPrimaryColor factory and follows the same fixed
            /// sequence.
            /// </summary>
            public static object Build_75(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude78 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance73 = _resourceInclude78;
                ctx.PushParent(_parentInstance73);
                global::Avalonia.Media.SolidColorBrush _resourceInclude78Sub14 = (_parentInstance73);
                var _dynamicResource14 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ChromeTextPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding14 = _dynamicResource14.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude78Sub14.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding14);
                ctx.PopParent();
                return _resourceInclude78;
            }
            /// <summary>
            /// Build_76 is the third ChromeTextPrimaryColor factory, closing the first group of
            /// three.
            /// </summary>
            public static object Build_76(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude83 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance74 = _resourceInclude83;
                ctx.PushParent(_parentInstance74);
                global::Avalonia.Media.SolidColorBrush _resourceInclude83Sub15 = (_parentInstance74);
                var _dynamicResource15 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ChromeTextPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding15 = _dynamicResource15.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude83Sub15.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding15);
                ctx.PopParent();
                return _resourceInclude83;
            }
            /// <summary>
            /// Build_77 binds to TextFillDisabledColor and splits the ChromeTextPrimaryColor
            /// factories into two runs of three.
            /// </summary>
            public static object Build_77(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude88 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance75 = _resourceInclude88;
                ctx.PushParent(_parentInstance75);
                global::Avalonia.Media.SolidColorBrush _resourceInclude88Sub16 = (_parentInstance75);
                var _dynamicResource16 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding16 = _dynamicResource16.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude88Sub16.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding16);
                ctx.PopParent();
                return _resourceInclude88;
            }
            /// <summary>
            /// Build_78 resumes ChromeTextPrimaryColor. A caller that needs several brushes for
            /// this key gets a separate brush per call.
            /// </summary>
            public static object Build_78(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude93 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance76 = _resourceInclude93;
                ctx.PushParent(_parentInstance76);
                global::Avalonia.Media.SolidColorBrush _resourceInclude93Sub17 = (_parentInstance76);
                var _dynamicResource17 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ChromeTextPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding17 = _dynamicResource17.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude93Sub17.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding17);
                ctx.PopParent();
                return _resourceInclude93;
            }
            /// <summary>
            /// Build_79 is the fifth ChromeTextPrimaryColor factory and is identical to Build_78
            /// apart from its local names.
            /// </summary>
            public static object Build_79(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude98 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance77 = _resourceInclude98;
                ctx.PushParent(_parentInstance77);
                global::Avalonia.Media.SolidColorBrush _resourceInclude98Sub18 = (_parentInstance77);
                var _dynamicResource18 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ChromeTextPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding18 = _dynamicResource18.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude98Sub18.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding18);
                ctx.PopParent();
                return _resourceInclude98;
            }
            /// <summary>
            /// Build_80 is the last ChromeTextPrimaryColor factory.
            /// </summary>
            public static object Build_80(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude103 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance78 = _resourceInclude103;
                ctx.PushParent(_parentInstance78);
                global::Avalonia.Media.SolidColorBrush _resourceInclude103Sub19 = (_parentInstance78);
                var _dynamicResource19 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ChromeTextPrimaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding19 = _dynamicResource19.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude103Sub19.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding19);
                ctx.PopParent();
                return _resourceInclude103;
            }
            /// <summary>
            /// Build_81 is the fourth TextFillDisabledColor factory.
            /// </summary>
            public static object Build_81(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude108 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance79 = _resourceInclude108;
                ctx.PushParent(_parentInstance79);
                global::Avalonia.Media.SolidColorBrush _resourceInclude108Sub20 = (_parentInstance79);
                var _dynamicResource20 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding20 = _dynamicResource20.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude108Sub20.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding20);
                ctx.PopParent();
                return _resourceInclude108;
            }
            /// <summary>
            /// Build_82 starts the secondary and tertiary keys. TextFillSecondaryColor is used here
            /// and in Build_83, Build_85 and Build_87, and TextFillTertiaryColor only in Build_84.
            /// </summary>
            public static object Build_82(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude113 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance80 = _resourceInclude113;
                ctx.PushParent(_parentInstance80);
                global::Avalonia.Media.SolidColorBrush _resourceInclude113Sub21 = (_parentInstance80);
                var _dynamicResource21 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillSecondaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding21 = _dynamicResource21.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude113Sub21.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding21);
                ctx.PopParent();
                return _resourceInclude113;
            }
            public static object Build_83(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude118 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance81 = _resourceInclude118;
                ctx.PushParent(_parentInstance81);
                global::Avalonia.Media.SolidColorBrush _resourceInclude118Sub22 = (_parentInstance81);
                var _dynamicResource22 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillSecondaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding22 = _dynamicResource22.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude118Sub22.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding22);
                ctx.PopParent();
                return _resourceInclude118;
            }
            /// <summary>
            /// Build_84 is the only factory keyed to TextFillTertiaryColor, so a brush for that key
            /// comes only from this method.
            /// </summary>
            public static object Build_84(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude123 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance82 = _resourceInclude123;
                ctx.PushParent(_parentInstance82);
                global::Avalonia.Media.SolidColorBrush _resourceInclude123Sub23 = (_parentInstance82);
                var _dynamicResource23 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillTertiaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding23 = _dynamicResource23.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude123Sub23.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding23);
                ctx.PopParent();
                return _resourceInclude123;
            }
            public static object Build_85(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude128 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance83 = _resourceInclude128;
                ctx.PushParent(_parentInstance83);
                global::Avalonia.Media.SolidColorBrush _resourceInclude128Sub24 = (_parentInstance83);
                var _dynamicResource24 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillSecondaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding24 = _dynamicResource24.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude128Sub24.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding24);
                ctx.PopParent();
                return _resourceInclude128;
            }
            /// <summary>
            /// Build_86 is the fifth and last TextFillDisabledColor factory.
            /// </summary>
            public static object Build_86(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude133 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance84 = _resourceInclude133;
                ctx.PushParent(_parentInstance84);
                global::Avalonia.Media.SolidColorBrush _resourceInclude133Sub25 = (_parentInstance84);
                var _dynamicResource25 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillDisabledColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding25 = _dynamicResource25.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude133Sub25.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding25);
                ctx.PopParent();
                return _resourceInclude133;
            }
            /// <summary>
            /// Build_87 closes the class with one more TextFillSecondaryColor brush, built by the
            /// same steps as every other factory here.
            /// </summary>
            public static object Build_87(global::System.IServiceProvider serviceProvider)
            {
                var ctx = CreateContext(serviceProvider);
                var _resourceInclude138 = new global::Avalonia.Media.SolidColorBrush();
                var _parentInstance85 = _resourceInclude138;
                ctx.PushParent(_parentInstance85);
                global::Avalonia.Media.SolidColorBrush _resourceInclude138Sub26 = (_parentInstance85);
                var _dynamicResource26 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFillSecondaryColor");
                ctx.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var _binding26 = _dynamicResource26.ProvideValue(ctx);
                ctx.ProvideTargetProperty = null;
                _resourceInclude138Sub26.Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, _binding26);
                ctx.PopParent();
                // The returned brush already carries its Color binding, and the context's parent
                // stack is back to its depth before the call.
                return _resourceInclude138;
            }
        }
    }
}
#pragma warning restore 1591
