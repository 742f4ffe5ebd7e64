using System;
using UnityEngine;

/// <summary>
/// Plays one level as a player would, on the engine stand-in: the host's part of the game.
/// </summary>
public static class Program
{
    static void Show(GameController gc, string what)
    {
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

        GameObject.Find("Pickup coin").SendMessage("OnTriggerEnter", new GameObject("Truck", typeof(Collider)).GetComponent<Collider>());
        Engine.Run(1f);
        Show(gc, "coin picked up, level coins: " + PlayerPrefs.GetInt("lvlcoins"));

        GameController.comptri = true;
        Engine.Run(0.5f);
        Show(gc, "level complete, reward: " + gc.Cashtext[0].text + ", coins: " + gc.Cashtext[1].text + ", clock stopped at " + gc.TimeTxt.text + " s");
    }
}
