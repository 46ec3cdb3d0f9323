using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Elvoro.AvaloniaUI.Mvvm
{
    // Root view of a section; by default it paints the application page background.
    public abstract class SectionRootControl<TViewModel> : BoundViewControl<TViewModel> where TViewModel : class
    {
        protected SectionRootControl(bool opaqueRoot = true)
        {
            if (opaqueRoot)
            {
                // A dynamic resource, so the background follows theme switches without rebuilding
                // the view.
                Bind(BackgroundProperty, new DynamicResourceExtension("ApplicationPageBackgroundThemeBrush"));
            }
        }
    }
}
