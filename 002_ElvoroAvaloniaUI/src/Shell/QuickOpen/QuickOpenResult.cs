using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Shell.QuickOpen;
