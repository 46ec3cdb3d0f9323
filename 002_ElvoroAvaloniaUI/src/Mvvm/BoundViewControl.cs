/*
 * Ties a view model's lifetime to the control's presence in the visual tree: attaching binds the
 * current DataContext, detaching unbinds it, and DataContext changes rebind only while attached.
 * Subclasses react through the OnViewModelBound and OnViewModelUnbound hooks, which are called in
 * matched pairs for the same instance.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Mvvm
{
    // A view that binds its view model while it is attached to the visual tree and rebinds when the
    // DataContext changes.
    public abstract class BoundViewControl<TViewModel> : UserControl where TViewModel : class
    {
        /// <summary>
        /// Holds the instance last passed to OnViewModelBound, so unbinding reports that one even
        /// after DataContext has changed.
        /// </summary>
        private TViewModel? _boundViewModel;
        private bool _isAttached;

        protected TViewModel? Vm => DataContext as TViewModel;

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _isAttached = true;
            BindViewModel();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            _isAttached = false;
            UnbindViewModel();
            base.OnDetachedFromVisualTree(e);
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // While detached nothing is bound, so the new DataContext is picked up by the next
            // attach.
            if (_isAttached)
            {
                ReconcileViewModel();
            }
        }

        protected void ReconcileViewModel()
        {
            UnbindViewModel();
            BindViewModel();
        }

        private void BindViewModel()
        {
            // Returns early if a view model is already bound, so a second bind cannot happen
            // without an unbind first and the bound and unbound calls stay paired.
            if (_boundViewModel != null)
            {
                return;
            }

            TViewModel? vm = Vm;
            if (vm == null)
            {
                return;
            }

            _boundViewModel = vm;
            OnViewModelBound(vm);
        }

        private void UnbindViewModel()
        {
            TViewModel? vm = _boundViewModel;
            if (vm == null)
            {
                return;
            }

            _boundViewModel = null;
            OnViewModelUnbound(vm);
        }

        protected virtual void OnViewModelBound(TViewModel vm)
        {
        }

        protected virtual void OnViewModelUnbound(TViewModel vm)
        {
        }
    }
}
