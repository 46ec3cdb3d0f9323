namespace Elvoro.AvaloniaUI.Text.Editor
{
    /// <summary>
    /// Capability flags used by consumers to configure the text editor.
    /// </summary>
    public sealed record TextEditorCapabilities(
        bool Mentions = true,
        bool Relations = false,
        bool ThreadRoles = false,
        bool Comments = false,
        bool Scaffold = false,
        bool RichText = true,
        bool Formatting = true,
        bool Lists = true,
        bool ManuscriptLayout = false)
    {
        /// <summary>
        /// All capabilities enabled.
        /// </summary>
        public static readonly TextEditorCapabilities Draft = new(true, true, true, true, true, true, true, true, true);

        /// <summary>
        /// Background note: all capabilities except scaffolding.
        /// </summary>
        public static readonly TextEditorCapabilities BackgroundNote = new(true, true, true, true, false, true, true, true, true);

        /// <summary>
        /// Mentions and lists only.
        /// </summary>
        public static readonly TextEditorCapabilities MentionsOnly = new(true, false, false, false, false, false, false, true, false);

        /// <summary>
        /// No capabilities enabled.
        /// </summary>
        public static readonly TextEditorCapabilities None = new(false, false, false, false, false, false, false, false, false);

        /// <summary>
        /// Manuscript content: formatting, lists and manuscript layout, without rich text.
        /// </summary>
        public static readonly TextEditorCapabilities ReadOnlyManuscript = new(false, false, false, false, false, false, true, true, true);

        /// <summary>
        /// Lists without rich text: editing lists only (no mentions, relations, etc.).
        /// </summary>
        public static readonly TextEditorCapabilities ListsOnly = new(false, false, false, false, false, false, false, true, false);
    }
}
