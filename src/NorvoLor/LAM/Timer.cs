/*
 * Measures the time from construction to Dispose and logs it with the given label, suited to a
 * using block around the code being timed.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NorvoLor.LAM
{
internal class Timer : IDisposable
{
    private readonly string m_Text;
    private Stopwatch m_Stopwatch;

    public Timer(string text)
    {
        m_Text = text;
        m_Stopwatch = Stopwatch.StartNew();
    }

    public void Dispose()
    {
        m_Stopwatch.Stop();
        // ElapsedMilliseconds is a whole number, so the decimals always show as .00.
        Debug.Log($"Profiled {m_Text}: {m_Stopwatch.ElapsedMilliseconds:0.00}ms");
    }
}
}
