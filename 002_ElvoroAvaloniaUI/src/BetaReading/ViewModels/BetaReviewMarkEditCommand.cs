using System;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels
{
    /// <summary>
    /// One undoable change to a marked passage's note, kind, or presence.
    /// </summary>
    /// <remarks>
    /// It does no work of its own: the caller applies the change and hands in
    /// the exact reverse, so undo returns the manuscript and its receipts to
    /// precisely what they were. The change is a mutation rather than an
    /// add, remove, or move, so Core's other ready-made commands do not fit.
    /// </remarks>
    public sealed class BetaReviewMarkEditCommand : Elvoro.Core.CommandCore.Command
    {
        private readonly Action _apply;
        private readonly Action _revert;

        /// <summary>
        /// Both actions are required. <paramref name="apply"/> performs the
        /// edit; <paramref name="revert"/> restores exactly what it replaced.
        /// </summary>
        public BetaReviewMarkEditCommand( Action apply, Action revert )
        {
            // Both delegates are checked up front, so a failed construction never leaves a command
            // that throws later on execute or undo.
            _apply = apply ?? throw new ArgumentNullException( nameof( apply ) );
            _revert = revert ?? throw new ArgumentNullException( nameof( revert ) );
        }

        /// <summary>
        /// Always reports work, because the caller has already decided that the edit changes
        /// something.
        /// </summary>
        protected override bool HasWork() => true;

        /// <summary>
        /// The shadow copy carries no-op actions, so running or undoing it never touches the
        /// manuscript.
        /// </summary>
        protected override Elvoro.Core.CommandCore.Command CreateShadowCommand()
            => new BetaReviewMarkEditCommand( () => { }, () => { } );

        protected override void DoExecute() => _apply();

        protected override void DoUndo() => _revert();
    }
}
