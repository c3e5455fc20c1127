// Stand-in for the DirectX SDK sample framework (DXUtil timer): no rendering or audio output.
using System.Diagnostics;

/// <summary>The framework's timer, driven by the program's DirectXTimer commands; times in seconds.</summary>
public static class DXUtil
{
    /// <summary>
    /// Times here count from this class's first use, while the real timer reads the performance
    /// counter directly.
    /// </summary>
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static double baseTime, lastElapsedTime, stopTime;
    static bool timerStopped = true;

    public static bool TimerStopped => timerStopped;

    public static float Timer(DirectXTimer command)
    {
        double time = stopTime != 0 ? stopTime : clock.Elapsed.TotalSeconds;
        switch (command)
        {
            case DirectXTimer.Reset:
                baseTime = time; lastElapsedTime = time; stopTime = 0; timerStopped = false;
                return 0;
            case DirectXTimer.Start:
                if (timerStopped) baseTime += clock.Elapsed.TotalSeconds - stopTime;
                stopTime = 0; lastElapsedTime = clock.Elapsed.TotalSeconds; timerStopped = false;
                return 0;
            case DirectXTimer.Stop:
                if (!timerStopped) { stopTime = clock.Elapsed.TotalSeconds; lastElapsedTime = stopTime; timerStopped = true; }
                return 0;
            case DirectXTimer.Advance:
                stopTime += 0.1;
                return 0;
            case DirectXTimer.GetAbsoluteTime:
                return (float)clock.Elapsed.TotalSeconds;
            case DirectXTimer.GetApplicationTime:
                return (float)(time - baseTime);
            case DirectXTimer.GetElapsedTime:
                double elapsed = time - lastElapsedTime;
                lastElapsedTime = time;
                return (float)elapsed;
        }
        return -1f;
    }
}
