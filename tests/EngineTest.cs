using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts each test from a fresh player with the game's scenes registered, and keeps its log.</summary>
public abstract class EngineTest : IDisposable
{
    protected readonly List<(string Text, LogType Type)> Log = new List<(string, LogType)>();

    protected EngineTest()
    {
        Engine.Reset();
        Scenes.Register();
        Application.logMessageReceived += (text, stack, type) => Log.Add((text, type));
    }

    public void Dispose() { Engine.Reset(); }
}
