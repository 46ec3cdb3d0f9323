/*
 * Pauses the graph simulation when it is too large or too slow. Before each step a graph over 2500
 * nodes pauses; six consecutive steps over 16 ms, or six consecutive frames over 40 ms, also
 * pause. Once paused it stays paused until Reset or ForceResume, and ForceResume sets an override
 * that skips every check until Reset.
 */
namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal sealed class GraphPauseController
{
    private const double CostEmaAlpha = 0.2;
    private const int SustainedOverCapFrames = 6;

    private double _stepMsEma;
    private int _stepOverCapRun;
    private int _frameOverCapRun;
    private bool _paused;
    private bool _userOverride;

    public bool Paused => _paused;
    public double StepMsEma => _stepMsEma;

    public void Reset()
    {
        _paused = false;
        _stepMsEma = 0;
        _stepOverCapRun = 0;
        _frameOverCapRun = 0;
        _userOverride = false;
    }

    public void ForceResume()
    {
        _paused = false;
        _userOverride = true;
        _stepMsEma = 0;
        _stepOverCapRun = 0;
        _frameOverCapRun = 0;
    }

    public bool EvaluateBeforeStep(int nodeCount)
    {
        if (_paused)
            return false;
        if (_userOverride)
            return true;
        if (nodeCount > 2500)
        {
            _paused = true;
            return false;
        }
        return true;
    }

    public void RecordStepMs(double stepMs)
    {
        if (_paused || _userOverride)
            return;
        // A zero average is seeded with the first sample; afterwards an average of 10 with a 20 ms
        // step moves to 12.
        _stepMsEma = _stepMsEma <= 0 ? stepMs : _stepMsEma + CostEmaAlpha * (stepMs - _stepMsEma);
        _stepOverCapRun = stepMs > 16.0 ? _stepOverCapRun + 1 : 0;
        if (_stepOverCapRun >= SustainedOverCapFrames)
            _paused = true;
    }

    public void RecordFrameMs(double frameMs)
    {
        if (_paused || _userOverride)
            return;
        _frameOverCapRun = frameMs > 40.0 ? _frameOverCapRun + 1 : 0;
        if (_frameOverCapRun >= SustainedOverCapFrames)
            _paused = true;
    }
}
