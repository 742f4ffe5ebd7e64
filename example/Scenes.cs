/*
 * Builds the title and level scenes entirely in code, and each call creates new GameObjects. Obj
 * is the shared building block: it parents without keeping world position, then sets the active
 * state, and Objs, Label and the local Element helper all go through it. BuildLevel fills the
 * arrays and references that GameController indexes, with sizes and active states matching how a
 * level starts: the first control set on, every panel off.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game's scenes, built in code as the editor would have laid them out: scene 0 is the title
/// screen, scene 1 the level scene. The tests build their scenes here too.
/// </summary>
public static class Scenes
{
    public const int LevelCount = 15;

    /// <summary>Registers both scenes with the engine stand-in, so Application.LoadLevel finds them.</summary>
    public static void Register()
    {
        // The lambdas defer building until the engine loads the scene, so each load runs
        // BuildTitle or BuildLevel again.
        Engine.RegisterScene(0, () => BuildTitle());
        Engine.RegisterScene(1, () => BuildLevel());
    }

    public static GameObject Obj(string name, bool active = true, GameObject parent = null)
    {
        var go = new GameObject(name);
        // With false the child keeps its local values rather than its world position; a null
        // parent leaves the object at the root.
        if (parent != null)
            go.transform.SetParent(parent.transform, false);
        go.SetActive(active);
        return go;
    }

    static GameObject[] Objs(string name, int count, bool active = false, GameObject parent = null)
    {
        // Names get the index appended, so Objs("Level", 15) yields Level0 to Level14, all
        // inactive unless active is passed.
        return Enumerable.Range(0, count).Select(i => Obj(name + i, active, parent)).ToArray();
    }

    static Text Label(string name, GameObject parent = null) { return Obj(name, true, parent).AddComponent<Text>(); }

    static Sprite SpriteNamed(string name) { return new Sprite { name = name }; }

    /// <summary>Scene 0: each title element starts off screen, beside the spot it slides to.</summary>
    public static Allanimations BuildTitle()
    {
        var canvas = Obj("Canvas");
        var at = new Vector3(0, 0, 0);
        // Every element sits under the canvas at z 5. Each pair differs only in x or y; for
        // example, Title is at y 600 and Titleloc at y 300.
        GameObject Element(string name, float x, float y)
        {
            var go = Obj(name, true, canvas);
            go.transform.position = new Vector3(x, y, 5);
            return go;
        }
        var title = Obj("Title screen").AddComponent<Allanimations>();
        title.Title = Element("Title", 0, 600);
        title.Titleloc = Element("Titleloc", 0, 300);
        title.Rightbtns = Element("Rightbtns", 900, 0);
        title.Rightbtnsloc = Element("Rightbtnsloc", 400, 0);
        title.Leftbtns = Element("Leftbtns", -900, 0);
        title.Leftbtnsloc = Element("Leftbtnsloc", -400, 0);
        title.Play = Element("Play", 0, 0);
        title.Progressbar = Element("Progressbar", 0, -700);
        title.Progressbarloc = Element("Progressbarloc", 0, -350);
        title.Bottompanel = Element("Bottompanel", 0, -800);
        title.Bottompanelloc = Element("Bottompanelloc", 0, -400);
        title.arrows = Element("arrows", 0, -900);
        title.arrowsloc = Element("arrowsloc", 0, -200);
        title.Bottompanellevel = Element("Bottompanellevel", 0, -850);
        title.Bottompanellevelloc = Element("Bottompanellevelloc", 0, -380);
        title.Setting = Element("Setting", 900, 500);
        title.exit = Element("exit", -900, 500);
        title.exitloc = Element("exitloc", -400, 450);
        return title;
    }

    /// <summary>
    /// Scene 1: GameController with every object and array it indexes (panels 0 HUD, 1 win, 2
    /// lose, 3 pause, 4 objective, 5 help), a LevelManager1 in each Levels[n] with its water, and
    /// a coin pickup flown to the counter by Coinsanimation.
    /// </summary>
    public static GameController BuildLevel()
    {
        var gc = Obj("GameController").AddComponent<GameController>();
        // Fifteen inactive levels. Each has a LevelManager1 whose water child also starts inactive
        // until waterOn runs.
        gc.Levels = Objs("Level", LevelCount);
        foreach (var level in gc.Levels)
            level.AddComponent<LevelManager1>().water = Obj("Water", false, level);
        gc.StartScene = Objs("StartScene", LevelCount);
        // Time grows by ten seconds per level: index 0 gets 60 and index 14 gets 200.
        // LevelManager1.StartGame copies the LevelNo entry into timecounter.
        gc.Leveltime = Enumerable.Range(0, LevelCount).Select(i => 60 + 10 * i).ToArray();
        // The text is one-based while the index is zero-based, so Objectivelevels[2] reads "Level
        // 3: ...". LevelManager1.startwait puts the LevelNo entry into Objectivetxt.
        gc.Objectivelevels = Enumerable.Range(0, LevelCount).Select(i => "Level " + (i + 1) + ": park the truck before time runs out").ToArray();

        var canvas = Obj("Canvas");
        gc.Controls = Objs("Controls", 4, false, canvas);
        // Only the first of the four control sets starts visible, and Previouscontrols points at
        // it.
        gc.Controls[0].SetActive(true);
        gc.Previouscontrols = gc.Controls[0];
        gc.Controlexaswitch = Obj("Controlexaswitch", false, canvas);
        gc.Controlexaswitchbtn = Obj("Controlexaswitchbtn", true, canvas);
        gc.Controlexaswitchimg = new[] { SpriteNamed("CAR1"), SpriteNamed("UT") };
        gc.Controlexaswitchbtn.AddComponent<Image>().sprite = gc.Controlexaswitchimg[0];
        gc.Panels = Objs("Panel", 6, false, canvas);
        // Eight slots, four more than Controls, all left empty here.
        gc.Loadedpanels = new GameObject[gc.Controls.Length + 4];
        gc.Loading = Obj("Loading", true, canvas);
        gc.Progressbarpanel = Obj("Progressbarpanel", true, canvas);
        gc.Progressbar = gc.Progressbarpanel.AddComponent<Slider>();
        gc.Skipbtn = Obj("Skipbtn", false, canvas);
        gc.Map = Obj("Map", true, canvas);
        // Each label sits under the panel that shows it: the objective under panel 4 and the time
        // under the HUD.
        gc.Objectivetxt = Label("Objectivetxt", gc.Panels[4]);
        gc.Helptxt = Label("Helptxt", gc.Panels[5]);
        gc.TimeTxt = Label("TimeTxt", gc.Panels[0]);
        gc.Collissionbar = Obj("Collissionbar", false, gc.Panels[0]);
        gc.Collissiontxt = Label("Collissiontxt", gc.Collissionbar);
        // Index 0 is the reward and index 1 the total, the order Program reads them in.
        gc.Cashtext = new[] { Label("Reward", gc.Panels[1]), Label("Total", gc.Panels[1]) };
        gc.soundon = Obj("soundon", true, gc.Panels[3]);
        gc.soundoff = Obj("soundoff", false, gc.Panels[3]);

        gc.RCCCamera = Obj("RCCCamera");
        gc.Presentvahicle = Obj("Presentvahicle");
        gc.vehicle_on = Objs("Vehicle", 6);
        gc.PoliceLight = Objs("PoliceLight", 3);
        gc.PoliceLight1 = Objs("PoliceLight1", 3);
        gc.policeSound = Obj("policeSound", false);
        gc.trafficSound = Obj("trafficSound", false);
        gc.Weather = Objs("Weather", 3);
        gc.truckControl = Objs("truckControl", 1);
        gc.truckControl2 = Objs("truckControl2", 1);
        gc.truckControl3 = Objs("truckControl3", 1);

        var coins = Obj("Coins animation").AddComponent<Coinsanimation>();
        coins.animobject = Obj("Flying coin", true, canvas);
        coins.animobject.AddComponent<Image>();
        coins.animobject.transform.position = new Vector3(0, 0, 0);
        coins.coinsicon = Obj("Coin counter", true, canvas);
        coins.coinsicon.transform.position = new Vector3(-300, 200, 0);
        coins.coinssounds = coins.gameObject.AddComponent<AudioSource>();
        // Placed 20 units along z from the flying coin and found by its name, "Pickup coin".
        Pickup("coin", new Vector3(0, 0, 20));
        return gc;
    }

    /// <summary>A pickup tagged coin, diamond or reachtop; the host raises its OnTriggerEnter.</summary>
    public static GameObject Pickup(string tag, Vector3 position)
    {
        // The name carries the tag, so Pickup("coin", ...) creates "Pickup coin"; coinstrigger and
        // Collider are added at construction.
        var pickup = new GameObject("Pickup " + tag, typeof(coinstrigger), typeof(Collider)) { tag = tag };
        pickup.transform.position = position;
        return pickup;
    }
}
