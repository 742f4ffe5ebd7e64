/*
 * Trapezoid weight: GetValue is 1 well inside From..To and ramps to 0 over Smoothing at each edge;
 * From 0, To 100, Smoothing 10 and x 5 give 0.5.
 */
using System;
using UnityEngine;

namespace NorvoLor.LAM
{
    [Serializable]
    public class TrapezoidCurve
    {
        public float From;
        public float To;
        public float Smoothing;

        public float GetValue(float x)
        {
            return Mathf.Clamp01((x - From) / Smoothing) * Mathf.Clamp01((To - x) / Smoothing);
        }
    }

    public class CurveGraphAttribute : PropertyAttribute
    {
        public float Start;
        public float End = 100;
    }
}
