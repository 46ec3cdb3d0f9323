/*
 * Remembers one validation verdict and reason for the last stored struct key; each Store replaces
 * it and Reset forgets it.
 */
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

internal sealed class ValidationMemo<TKey> where TKey : struct
{
    private TKey? _key;
    private bool _isValid = true;
    private string _reason = "not checked";

    public bool TryGet(TKey key, out bool isValid, out string reason)
    {
        // A hit needs a stored key equal to the one passed in. On a miss, the outputs fall back to
        // valid and "not checked".
        if (_key.HasValue && EqualityComparer<TKey>.Default.Equals(_key.Value, key))
        {
            isValid = _isValid;
            reason = _reason;
            return true;
        }

        isValid = true;
        reason = "not checked";
        return false;
    }

    public void Store(TKey key, bool isValid, string reason)
    {
        _key = key;
        _isValid = isValid;
        _reason = reason;
    }

    public void Reset()
    {
        _key = null;
        _isValid = true;
        _reason = "not checked";
    }
}
