/*
 * Serializable range: Get(t) interpolates from Min to Max without clamping t, so Min 0.8, Max 1.2
 * and t 0.5 give 1.0, and Get() uses a random t in [0, 1].
 */
using System;
using UnityEngine;

namespace NorvoLor.LAM
{
    [Serializable]
    public class MinMax
    {
        public float Min;
        public float Max;

        public float Get(float t)
        {
            return Min + (Max - Min) * t;
        }

        public float Get()
        {
            return Min + (Max - Min) * UnityEngine.Random.value;
        }
    }

    public class MinMaxAttribute : PropertyAttribute
    {
        public float MinLimit;
        public float MaxLimit = 1f;
    }
}
