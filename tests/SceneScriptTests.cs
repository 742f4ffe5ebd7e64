/*
 * Drives the game's scene scripts through the engine helpers and checks what they visibly do:
 * positions and scales, saved counters, active flags, gizmo lines, renderer switches and singleton
 * slots. Each test either loads a scene by index or builds its own objects, then advances
 * simulated time with Run (seconds) or Frame (one step), and asserts on the state afterwards.
 * AssertNear compares vectors by distance, so motion eased over time can be checked without exact
 * float equality.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The game's other scripts: title screen, pickups, creatures, spinning and animated images, path gizmos, patch culling, singleton and joystick.</summary>
public class SceneScriptTests : EngineTest
{
    /// <summary>
    /// Passes only when the length of the difference is strictly below the tolerance, so a gap
    /// exactly equal to it fails; the message shows both vectors.
    /// </summary>
    static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
    {
        Assert.True((expected - actual).magnitude < tolerance, "expected " + expected + ", got " + actual);
    }

    [Fact]
    public void TitleElementsSlideToTheirSpotsAfterTheirDelaysAndPlayPulses()
    {
        Engine.LoadScene(0);
        var title = Object.FindObjectOfType<Allanimations>();
        var titleStart = title.Title.transform.position;
        var play = title.Play.transform;

        // At 0.9 s the title is still waiting out its delay and has not moved, while Play is
        // already past 1.2 in its first pulse leg.
        Engine.Run(0.9f);
        Assert.Equal(titleStart, title.Title.transform.position);
        Assert.True(play.localScale.x > 1.2f);

        // 0.9 + 2.7 = 3.6 s in total, by which time every element has arrived at its target spot.
        Engine.Run(2.7f);
        AssertNear(new Vector3(0, 300, 5), title.Title.transform.position);
        AssertNear(new Vector3(400, 0, 5), title.Rightbtns.transform.position);
        AssertNear(new Vector3(0, -350, 5), title.Progressbar.transform.position);
        AssertNear(new Vector3(0, -200, 5), title.arrows.transform.position);
        AssertNear(title.exitloc.transform.position, title.Setting.transform.position);
        AssertNear(title.exitloc.transform.position, title.exit.transform.position);
        // 3.6 s is four 0.9 s legs: Play is back at its start scale and keeps pulsing.
        AssertNear(Vector3.one, play.localScale, 0.05f);
        // 4.5 s ends a fifth 0.9 s leg, which takes Play back up to 1.3.
        Engine.Run(0.9f);
        AssertNear(new Vector3(1.3f, 1.3f, 1f), play.localScale, 0.05f);
    }

    [Fact]
    public void TitleAnimationsRunOnlyOnTheTitleScene()
    {
        // Scene 1 is not the title scene, so a title built there keeps its position and Play stays
        // at unit scale for 4 s.
        Engine.LoadScene(1);
        var title = Scenes.BuildTitle();
        var start = title.Title.transform.position;
        Engine.Run(4f);
        Assert.Equal(start, title.Title.transform.position);
        Assert.Equal(Vector3.one, title.Play.transform.localScale);
    }

    [Fact]
    public void PickupsCountByTheirTag()
    {
        Engine.LoadScene(1);
        // One frame lets the scene's scripts start before the coin is touched.
        Engine.Frame();
        var coins = Object.FindObjectOfType<Coinsanimation>();
        var player = new GameObject("Truck", typeof(Collider)).GetComponent<Collider>();
        var coin = GameObject.Find("Pickup coin");

        // The trigger message is sent directly rather than through physics; by the next frame the
        // coin is gone, "lvlcoins" is 1, the sound plays and the flying image is shown.
        coin.SendMessage("OnTriggerEnter", player);
        Engine.Frame();
        Assert.True(coin == null);
        Assert.Equal(1, PlayerPrefs.GetInt("lvlcoins"));
        Assert.True(coins.coinssounds.isPlaying);
        Assert.True(coins.animobject.activeSelf);
        Engine.Run(0.15f);
        // After 0.15 s the image has already moved left past x = -30.
        Assert.True(coins.animobject.transform.position.x < -30f);
        // The image reaches the counter before it goes back.
        Engine.Run(0.45f);
        AssertNear(coins.coinsicon.transform.position, coins.animobject.transform.position, 20f);
        // By 1.6 s in total the image is hidden again, its Image component is left enabled and the
        // static coinscollection flag is cleared.
        Engine.Run(1f);
        Assert.False(coins.animobject.activeSelf);
        Assert.True(coins.animobject.GetComponent<Image>().enabled);
        Assert.False(Coinsanimation.coinscollection);

        var diamond = Scenes.Pickup("diamond", Vector3.zero);
        diamond.SendMessage("OnTriggerEnter", player);
        Engine.Frame();
        Assert.True(diamond == null);
        Assert.Equal(1, PlayerPrefs.GetInt("lvldiamonds"));

        // The "reachtop" pickup takes two triggers without being destroyed; each adds 1, taking
        // "lvlcoins" from 1 to 3, and the flying image is not shown.
        var top = Scenes.Pickup("reachtop", Vector3.zero);
        top.SendMessage("OnTriggerEnter", player);
        top.SendMessage("OnTriggerEnter", player);
        Engine.Frame();
        Assert.True(top != null);
        Assert.Equal(3, PlayerPrefs.GetInt("lvlcoins"));
        Assert.False(coins.animobject.activeSelf);
    }

    [Fact]
    public void EachCreatureSetShowsAtMostOneCreature()
    {
        int shown = 0;
        // Twenty seeds times five sets, with shown summing the active creatures across all of
        // them.
        for (int seed = 0; seed < 20; seed++)
        {
            Engine.Reset();
            // Seeding Unity's Random makes every run of the loop repeatable.
            Random.InitState(seed);
            var dinos = new GameObject("Dinos").AddComponent<Dinohandlers>();
            GameObject[] Set() { return Enumerable.Range(0, 5).Select(i => Scenes.Obj("Dino" + i, false)).ToArray(); }
            var sets = new[] { dinos.Set1 = Set(), dinos.Set2 = Set(), dinos.Set3 = Set(), dinos.Set4 = Set(), dinos.Set5 = Set() };
            Engine.Frame();
            foreach (var set in sets)
            {
                int active = set.Count(d => d.activeSelf);
                Assert.InRange(active, 0, 1);
                shown += active;
            }
        }
        // Each seed can show 0 to 5 creatures, so a total of 20 to 80 means an average of 1 to 4
        // per seed: neither always none nor always all.
        Assert.InRange(shown, 20, 80);
    }

    [Fact]
    public void CoinSpinsSevenDegreesAFrameAndGifShowsFramesByTime()
    {
        var coin = new GameObject("Coin", typeof(coinrotation));
        var gif = new GameObject("Gif", typeof(Image), typeof(gifplayer)).GetComponent<gifplayer>();
        gif.frames = Enumerable.Range(0, 4).Select(i => new Sprite { name = "frame" + i }).ToArray();

        // Three 0.1 s frames at 7 degrees a frame give 21 degrees about Y.
        for (int i = 0; i < 3; i++)
            Engine.Frame(0.1f);
        Assert.True(coin.transform.rotation == Quaternion.Euler(0, 21, 0));
        // A 21 degree yaw points forward at (sin 21°, 0, cos 21°).
        AssertNear(new Vector3(Mathf.Sin(21 * Mathf.Deg2Rad), 0, Mathf.Cos(21 * Mathf.Deg2Rad)), coin.transform.forward);
        // 0.3 s x 5 frames a second = 1.5: frame 1.
        Assert.Equal("frame1", gif.GetComponent<Image>().overrideSprite.name);
        for (int i = 0; i < 6; i++)
            Engine.Frame(0.1f);
        // 0.9 s x 5 = 4.5, and 4 % 4 = frame 0.
        Assert.Equal("frame0", gif.GetComponent<Image>().overrideSprite.name);
    }

    [Fact]
    public void PathGizmosJoinTheChildrenInOrder()
    {
        var path = new GameObject("Path").AddComponent<Gizmopathscript>();
        // The points are set locally, so each one expected in the gizmo output is shifted by the
        // parent's x of 100.
        path.transform.position = new Vector3(100, 0, 0);
        var points = new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 10), new Vector3(5, 0, 10) };
        foreach (var p in points)
            Scenes.Obj("Point", true, path.gameObject).transform.localPosition = p;

        Engine.Frame();

        // Three children give two blue lines from each point to the next, and a 0.3 wire sphere at
        // each line's end but not at the first point.
        Assert.Equal(3, path.path_objs.Count);
        Assert.Equal(2, Gizmos.Lines.Count);
        AssertNear(new Vector3(100, 0, 0), Gizmos.Lines[0].From);
        AssertNear(new Vector3(100, 0, 10), Gizmos.Lines[0].To);
        AssertNear(new Vector3(105, 0, 10), Gizmos.Lines[1].To);
        Assert.Equal(new[] { new Vector3(100, 0, 10), new Vector3(105, 0, 10) }, Gizmos.WireSpheres.Select(s => s.Center));
        Assert.All(Gizmos.WireSpheres, s => Assert.Equal(0.3f, s.Radius));
        Assert.All(Gizmos.Lines, l => Assert.Equal(Color.blue, l.Color));
    }

    [Fact]
    public void PatchCullingSwitchesRenderersSkipsNullsAndDestroys()
    {
        var patch = new GameObject("Patch").AddComponent<PatchCulling>();
        var renderers = Enumerable.Range(0, 2).Select(i => Scenes.Obj("Grass", true, patch.gameObject).AddComponent<MeshRenderer>()).ToList();
        // The list holds a null and a renderer whose object is then destroyed, so both switch
        // calls must step over those entries.
        patch.DetailPatches = new[] { renderers[0], null, renderers[1] };
        Object.DestroyImmediate(renderers[1].gameObject);

        patch.RendererEnabled(false);
        patch.ShadowCastingMode(UnityEngine.Rendering.ShadowCastingMode.Off);
        Assert.False(renderers[0].enabled);
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, renderers[0].shadowCastingMode);
        patch.RendererEnabled();
        Assert.True(renderers[0].enabled);

        // An empty list is accepted; DestroyPatch takes effect only at the end of the frame, and
        // it removes the child renderers too.
        patch.DetailPatches = new MeshRenderer[0];
        patch.RendererEnabled(false);
        patch.DestroyPatch();
        Assert.True(patch != null);
        Engine.Frame();
        Assert.True(patch == null);
        Assert.True(renderers[0] == null);
    }

    class Radio : MonoSingleton<Radio>
    {
        public int inits;
        public override void Init() { inits++; }
    }

    [Fact]
    public void SingletonFindsTheSceneInstanceOrCreatesOne()
    {
        // A Radio placed in the scene takes the instance slot without Init being called.
        var placed = new GameObject("Radio").AddComponent<Radio>();
        Assert.Same(placed, Radio.instance);
        Assert.Equal(0, placed.inits);

        // After Reset there is no instance, so reading it creates a new object named "Singleton of
        // " plus the type and calls Init once; later reads return that same object.
        Engine.Reset();
        var created = Radio.instance;
        Assert.NotSame(placed, created);
        Assert.Equal("Singleton of " + typeof(Radio), created.name);
        Assert.Equal(1, created.inits);
        Assert.Same(created, Radio.instance);

        // A second one that wakes later does not take the slot.
        new GameObject("Another radio").AddComponent<Radio>();
        Assert.Same(created, Radio.instance);
    }

    [Fact]
    public void JoystickAngleIsMeasuredFromUpTowardRight()
    {
        var joystick = new MovingJoystick { joystickAxis = new Vector2(1, 0) };
        // The results match Atan2(x, y): (1, 0) gives 90, (0, 1) gives 0 and (-1, -1) gives -135,
        // so left-hand directions come out negative; passing false returns radians.
        Assert.Equal(90f, joystick.Axis2Angle(), 3);
        Assert.Equal(Mathf.PI / 2, joystick.Axis2Angle(false), 5);
        joystick.joystickAxis = new Vector2(0, 1);
        Assert.Equal(0f, joystick.Axis2Angle(), 3);
        joystick.joystickAxis = new Vector2(-1, -1);
        Assert.Equal(-135f, joystick.Axis2Angle(), 3);
    }
}
