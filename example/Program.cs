/*
 * Drives one level from the host side. It registers the scenes and loads scene 1, then alternates
 * direct calls on GameController with Engine.Run to let frames pass, printing the visible panels
 * after each step. PlayTerrain then resets the engine, so the terrain scene starts with none of
 * the level's objects or prefs.
 */
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Plays one level as a player would, on the engine stand-in: the host's part of the game.
/// </summary>
public static class Program
{
    static void Show(GameController gc, string what)
    {
        // Order matches Panels as Scenes.BuildLevel lays them out, index 0 HUD through index 5
        // help.
        string[] names = { "HUD", "win", "lose", "pause", "objective", "help" };
        var shown = new System.Collections.Generic.List<string>();
        for (int i = 0; i < names.Length; i++)
            if (gc.Panels[i].activeSelf)
                shown.Add(names[i]);
        Console.WriteLine("[player] " + what + " | panels shown: " + (shown.Count > 0 ? string.Join(", ", shown) : "none"));
    }

    public static void Main()
    {
        Scenes.Register();
        PlayerPrefs.SetInt("LevelSelected", 2);
        // LoadScene builds scene 1 at once, and the Frame after it runs Start on the new
        // behaviours before GameController._instance is read.
        Engine.LoadScene(1);
        Engine.Frame();
        var gc = GameController._instance;
        Show(gc, "level " + (gc.LevelNo + 1) + " intro playing: " + gc.StartScene[gc.LevelNo].activeSelf + ", skip button: " + gc.Skipbtn.activeSelf);

        gc.Skipanim();
        Engine.Run(0.2f);
        Show(gc, "intro skipped, objective: \"" + gc.Objectivetxt.text + "\"");

        gc.StartGame();
        Engine.Run(2f);
        Show(gc, "driving, time left: " + gc.TimeTxt.text + " s");

        // Found by the name Scenes.Pickup gives it, "Pickup " plus the tag; the collider passed in
        // belongs to a new object named Truck.
        GameObject.Find("Pickup coin").SendMessage("OnTriggerEnter", new GameObject("Truck", typeof(Collider)).GetComponent<Collider>());
        Engine.Run(1f);
        Show(gc, "coin picked up, level coins: " + PlayerPrefs.GetInt("lvlcoins"));

        GameController.comptri = true;
        Engine.Run(0.5f);
        Show(gc, "level complete, reward: " + gc.Cashtext[0].text + ", coins: " + gc.Cashtext[1].text + ", clock stopped at " + gc.TimeTxt.text + " s");

        PlayTerrain();
    }

    /// <summary>The terrain plugin: foliage patches are built around the camera and dropped behind it.</summary>
    static void PlayTerrain()
    {
        Engine.Reset();
        Time.timeScale = 1f;
        var foliage = TerrainScene.Build();
        TerrainScene.PaintAll(foliage, 0, 1);
        Engine.Run(1f);
        // Captures the patches that exist now, so after the camera moves, built.Count(p => !p)
        // counts how many of these same objects were destroyed.
        var built = foliage.Types.SelectMany(t => t.PatchesHolder.PatchObjects.Where(p => p)).ToList();
        Console.WriteLine("[terrain] camera at " + Camera.main.transform.position + ": " + TerrainScene.Patches(foliage, 0) + " grass and " + TerrainScene.Patches(foliage, 1) + " bush patches built");
        // Opposite corner of the 100 by 100 terrain from the start at (10, 20, 10).
        Camera.main.transform.position = new Vector3(90, 20, 90);
        Engine.Run(1f);
        Console.WriteLine("[terrain] camera moved to " + Camera.main.transform.position + ": " + built.Count(p => !p) + " of those destroyed; " + TerrainScene.Patches(foliage, 0) + " grass and " + TerrainScene.Patches(foliage, 1) + " bush patches now");
    }
}
