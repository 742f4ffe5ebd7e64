using System.Linq;
using UnityEngine;
using Xunit;

public class GameTests : EngineTest
{
    [Fact]
    public void Placeholder() { Assert.True(true); }
}
