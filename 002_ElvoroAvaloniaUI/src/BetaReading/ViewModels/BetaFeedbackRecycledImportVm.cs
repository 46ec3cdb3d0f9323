using System;
using System.Windows.Input;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels
{
    /// <summary>
    /// One discarded import still held in the Recycle Bin. Its command
    /// restores the exact deleted set.
    /// </summary>
    public sealed record BetaFeedbackRecycledImportVm(
        Guid ReceiptId ,
        string FileName ,
        string DeletedText ,
        ICommand RestoreCommand ): IReorderNode
    {
        /// <summary>"deleted May 14, 2026 at 1:04 PM."</summary>
        public string FactsText => "deleted " + DeletedText;

        /// <summary>
        /// The receipt id doubles as the reorder identity, so two entries with the same receipt
        /// would collide.
        /// </summary>
        Guid IReorderNode.Id => ReceiptId;

        bool IReorderNode.IsContainer => false;

        bool IReorderNode.IsDragSource => true;

        /// <summary>
        /// The setter ignores writes, so a recycled entry can never become a drop target, yet it
        /// still satisfies the settable interface member.
        /// </summary>
        bool IReorderNode.IsDropInto
        {
            get => false;
            set { }
        }
    }
}
