/*
 * Drives GameController through the level scene by setting PlayerPrefs, loading scene 1 and
 * stepping engine time. Each test then checks which panels, controls and sounds are active, the
 * time scale, and the prefs written back. StartLevel chooses the level before loading and takes
 * the static instance. Drive also skips the intro and starts the game, so most tests begin from
 * the running HUD. The static flags comptri, failtri and timestart are shared with the scene:
 * tests set comptri to trigger completion and check that a level start clears all three.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The level flow of GameController and LevelManager1 in the example's level scene.</summary>
public class GameTests : EngineTest
{
    /// <summary>
    /// The level is read from "LevelSelected" while the scene starts, so it is set before the load,
    /// and the static instance is taken after one frame.
    /// </summary>
    static GameController StartLevel(int level)
    {
        PlayerPrefs.SetInt("LevelSelected", level);
        Engine.LoadScene(1);
        Engine.Frame();
        return GameController._instance;
    }

    /// <summary>
    /// Skipanim swaps the intro for the level at once. The 0.2 s pause lets the level start before
    /// StartGame, and the final frame applies the HUD.
    /// </summary>
    static GameController Drive(int level)
    {
        var gc = StartLevel(level);
        gc.Skipanim();
        Engine.Run(0.2f);
        gc.StartGame();
        Engine.Frame();
        return gc;
    }

    /// <summary>
    /// Reads each object's own flag, not whether it is active in the hierarchy.
    /// </summary>
    static bool[] Active(GameObject[] objects) { return objects.Select(o => o.activeSelf).ToArray(); }

    /// <summary>
    /// An interstitial counts as shown when any log line mentions it.
    /// </summary>
    bool AdShown { get { return Log.Any(l => l.Text.Contains("interstitial")); } }

    [Fact]
    public void LevelStartShowsIntroSetsVehiclesAndClearsState()
    {
        // Stale position prefs and flags are set first, so the assertions below prove that a level
        // start resets them.
        PlayerPrefs.SetFloat("x", 4f);
        PlayerPrefs.SetFloat("y1", 2f);
        GameController.comptri = GameController.failtri = GameController.timestart = true;

        var gc = StartLevel(3);

        Assert.Equal(3, gc.LevelNo);
        Assert.True(gc.StartScene[3].activeSelf);
        Assert.Equal(1, gc.StartScene.Count(s => s.activeSelf));
        Assert.True(gc.Skipbtn.activeSelf);
        Assert.False(gc.Map.activeSelf);
        // Level 3 drives LM4's vehicles.
        Assert.Equal(new[] { false, false, true, true, false, false }, Active(gc.vehicle_on));
        Assert.Equal(0f, PlayerPrefs.GetFloat("x", -1));
        Assert.Equal(0f, PlayerPrefs.GetFloat("y1", -1));
        Assert.False(GameController.comptri || GameController.failtri || GameController.timestart);
        Assert.Equal("LevelManager3", gc.LevelManager);
    }

    [Fact]
    public void IntroEndsAfterItsTimeAndTheLevelManagerShowsTheObjective()
    {
        var gc = StartLevel(6);
        // At 9.7 s the intro is still up. The extra 0.3 s below carries it past its end.
        Engine.Run(9.7f);
        Assert.True(gc.StartScene[6].activeSelf);

        Engine.Run(0.3f);

        Assert.False(gc.StartScene[6].activeSelf);
        Assert.True(gc.Levels[6].activeSelf);
        // The level manager's static instance is the one on the chosen level's object.
        Assert.Same(gc.Levels[6].GetComponent<LevelManager1>(), LevelManager1._inst);
        Assert.False(gc.Skipbtn.activeSelf);
        Assert.True(gc.Panels[4].activeSelf);
        Assert.Equal(gc.Objectivelevels[6], gc.Objectivetxt.text);
    }

    [Fact]
    public void SkipSwapsTheIntroOnlyOnce()
    {
        var gc = StartLevel(1);
        gc.Skipanim();
        Assert.False(gc.StartScene[1].activeSelf);
        Assert.True(gc.Levels[1].activeSelf);
        // Skipping goes straight to the level, without the objective panel that the timed end
        // shows.
        Assert.False(gc.Panels[4].activeSelf);

        // The level is turned off by hand so the test can see whether the delayed invoke turns it
        // back on.
        gc.Levels[1].SetActive(false);
        Engine.Run(10f);

        // The 9.8 s invoke finds the skip flag set and leaves the level as it is.
        Assert.False(gc.Levels[1].activeSelf);
    }

    [Fact]
    public void StartGameShowsTheHudAndStartsTheCountdown()
    {
        PlayerPrefs.SetInt("p", 2);
        var gc = Drive(4);

        Assert.True(gc.Panels[0].activeSelf);
        Assert.False(gc.Panels[4].activeSelf);
        Assert.True(gc.Map.activeSelf);
        Assert.True(gc.trafficSound.activeSelf);
        Assert.True(gc.Weather.All(w => w.activeSelf));
        Assert.True(GameController.timestart);
        // The countdown starts at the level's time, and one frame has passed since StartGame.
        Assert.InRange(gc.timecounter, gc.Leveltime[4] - 0.1f, gc.Leveltime[4]);
        // "p" = 2 replays soundOff: police sound and lights on.
        Assert.True(gc.policeSound.activeSelf);
        Assert.True(gc.soundon.activeSelf);
        Assert.False(gc.soundoff.activeSelf);
    }

    [Fact]
    public void SavedSoundChoiceOverridesThePoliceSound()
    {
        // With "p" = 1, police sound is off and the sound-off button is shown.
        PlayerPrefs.SetInt("p", 1);
        var gc = Drive(0);
        Assert.False(gc.policeSound.activeSelf);
        Assert.True(gc.soundoff.activeSelf);

        // After a reload with the prefs wiped, "soundd" = 1 alone also keeps police sound off.
        Engine.LoadScene(1);
        PlayerPrefs.DeleteAll();
        PlayerPrefs.SetInt("soundd", 1);
        gc = Drive(0);
        Assert.False(gc.policeSound.activeSelf);
    }

    [Fact]
    public void CountdownShowsWholeSecondsAndFailsTheLevelUnderOneSecond()
    {
        var gc = StartLevel(2);
        // Set before the game starts, so the countdown begins at 3.
        gc.Leveltime[2] = 3;
        gc.Skipanim();
        Engine.Run(0.2f);
        gc.StartGame();
        Engine.Run(1.5f);
        // About 1.5 s remain, and the display shows whole seconds, so it reads 1.
        Assert.Equal("1", gc.TimeTxt.text);
        Assert.False(gc.Panels[2].activeSelf);

        // The countdown is now past 3 s, which brings up the lose panel with time stopped, the
        // controls hidden and an ad shown.
        Engine.Run(3f);

        Assert.True(gc.Panels[2].activeSelf);
        Assert.False(gc.Panels[0].activeSelf);
        Assert.Equal(0f, Time.timeScale);
        Assert.True(gc.Controls.All(c => !c.activeSelf));
        Assert.False(gc.trafficSound.activeSelf);
        Assert.False(gc.Map.activeSelf);
        Assert.True(AdShown);
        string shown = gc.TimeTxt.text;
        Engine.Run(1f);
        // With the time scale at 0 the displayed time stays frozen.
        Assert.Equal(shown, gc.TimeTxt.text);
    }

    [Fact]
    public void CompletingTheNewestLevelPaysTheRewardAndUnlocksTheNext()
    {
        PlayerPrefs.SetInt("coins", 50);
        // Level 2 is the newest unlocked level, so completing it pays and unlocks.
        PlayerPrefs.SetInt("Levelunlocked", 2);
        var gc = Drive(2);

        GameController.comptri = true;
        Engine.Run(0.3f);

        // Cashtext[0] shows the reward and Cashtext[1] the new total, which must match the saved
        // coins.
        int reward = int.Parse(gc.Cashtext[0].text);
        Assert.InRange(reward, 300, 897);
        Assert.Equal(0, reward % 3);
        Assert.Equal(50 + reward, PlayerPrefs.GetInt("coins"));
        Assert.Equal((50 + reward).ToString(), gc.Cashtext[1].text);
        // The unlock moves one level past the completed one.
        Assert.Equal(3, PlayerPrefs.GetInt("Levelunlocked"));
        Assert.True(gc.Panels[1].activeSelf);
        Assert.False(gc.Panels[0].activeSelf);
        Assert.False(GameController.timestart);
        Assert.False(GameController.comptri);
        Assert.Equal(0f, Time.timeScale);
        Assert.True(AdShown);
        // Paid once, though Complete was queued on several frames.
        Engine.Run(1f);
        Assert.Equal(50 + reward, PlayerPrefs.GetInt("coins"));
    }

    [Fact]
    public void ReplayingAnOlderLevelUnlocksNothing()
    {
        // The unlock is already past level 2, so completing level 2 leaves it at 5.
        PlayerPrefs.SetInt("Levelunlocked", 5);
        Drive(2);
        GameController.comptri = true;
        Engine.Run(0.3f);
        Assert.Equal(5, PlayerPrefs.GetInt("Levelunlocked"));
    }

    [Fact]
    public void HelpHidesWhatIsShownAndContinueBringsItBack()
    {
        var gc = Drive(5);
        // Turned on by hand to show that Help remembers every control that was active.
        gc.Controls[2].SetActive(true);

        gc.Help();

        Assert.Equal(gc.Objectivelevels[5], gc.Helptxt.text);
        Assert.True(gc.Panels[5].activeSelf);
        Assert.True(gc.Controls.All(c => !c.activeSelf));
        Assert.False(gc.Panels[0].activeSelf || gc.Loading.activeSelf || gc.Progressbarpanel.activeSelf || gc.Map.activeSelf);
        Assert.Equal(0f, Time.timeScale);

        gc.Helpcontinue();

        Assert.False(gc.Panels[5].activeSelf);
        // Controls 0, active from Drive, and 2, set above, come back. The others stay off.
        Assert.Equal(new[] { true, false, true, false }, Active(gc.Controls));
        Assert.True(gc.Panels[0].activeSelf && gc.Loading.activeSelf && gc.Progressbarpanel.activeSelf && gc.Map.activeSelf);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void PauseFreezesAndResumeRestores()
    {
        var gc = Drive(7);

        gc.Pause();

        Assert.True(gc.Panels[3].activeSelf);
        Assert.True(gc.Controls.All(c => !c.activeSelf));
        Assert.False(gc.Panels[0].activeSelf || gc.Map.activeSelf || gc.trafficSound.activeSelf);
        Assert.Equal(0f, Time.timeScale);
        float left = gc.timecounter;
        // At time scale 0 the countdown does not move.
        Engine.Run(1f);
        Assert.Equal(left, gc.timecounter);

        gc.Resume();

        Assert.False(gc.Panels[3].activeSelf);
        Assert.True(gc.Controls[0].activeSelf && gc.Panels[0].activeSelf && gc.Map.activeSelf && gc.trafficSound.activeSelf);
        Assert.Equal(1f, Time.timeScale);

        // Controls switched since the last pause are not brought back beside the current ones.
        gc.joystickOn();
        gc.Pause();
        gc.Resume();
        Assert.Equal(new[] { false, true, false, false }, Active(gc.Controls));
    }

    [Fact]
    public void SoundTogglesSwitchPoliceSoundLightsAndButtons()
    {
        var gc = Drive(0);
        gc.soundOn();
        Assert.False(gc.policeSound.activeSelf);
        Assert.False(gc.PoliceLight[0].activeSelf || gc.PoliceLight1[0].activeSelf);
        Assert.False(gc.soundon.activeSelf);
        Assert.True(gc.soundoff.activeSelf);
        // soundOn turns the police sound and lights off and saves 1 under "p". soundOff below
        // saves 2 and turns them back on.
        Assert.Equal(1, PlayerPrefs.GetInt("p"));

        gc.soundOff();
        Assert.True(gc.policeSound.activeSelf && gc.PoliceLight[0].activeSelf && gc.PoliceLight1[0].activeSelf);
        Assert.True(gc.soundon.activeSelf);
        Assert.Equal(2, PlayerPrefs.GetInt("p"));
    }

    [Fact]
    public void OnlyTheFirstMatchingVehicleHasItsLightsSwitched()
    {
        var gc = Drive(0);
        foreach (var light in gc.PoliceLight.Concat(gc.PoliceLight1))
            light.SetActive(true);
        // Of the three saved vehicle entries, only index 1's lights are switched off. Indices 0
        // and 2 keep theirs on.
        PlayerPrefs.SetInt("Vehicle0", 7);
        PlayerPrefs.SetInt("Vehicle1", 1);
        PlayerPrefs.SetInt("Vehicle2", 2);
        gc.soundOn();
        Assert.Equal(new[] { true, false, true }, Active(gc.PoliceLight));
        Assert.Equal(new[] { true, false, true }, Active(gc.PoliceLight1));
    }

    /// <summary>
    /// Sets a 2 s countdown and waits 3.5 s after StartGame, so the lose panel is up. Returns the
    /// same controller so calls can be chained.
    /// </summary>
    static GameController TimeOut(GameController gc)
    {
        gc.Leveltime[gc.LevelNo] = 2;
        gc.Skipanim();
        Engine.Run(0.2f);
        gc.StartGame();
        Engine.Run(3.5f);
        Assert.True(gc.Panels[2].activeSelf);
        return gc;
    }

    [Fact]
    public void LeavingTheLevelStartsTheChosenSceneRunning()
    {
        // Restart from the lose panel the countdown brought up: the new level's intro plays and ends.
        var gc = TimeOut(StartLevel(2));
        gc.Restart();
        Engine.Frame();
        Assert.Equal(1, Application.loadedLevel);
        // Reloading destroys the old controller, and the time scale that the lose panel set to 0
        // is back at 1.
        Assert.True(gc == null);
        Assert.Equal(1f, Time.timeScale);
        gc = GameController._instance;
        Engine.Run(10f);
        Assert.False(gc.StartScene[2].activeSelf);
        Assert.True(gc.Panels[4].activeSelf);

        // MainMenu from the lose panel: the title screen slides in.
        TimeOut(gc).MainMenu();
        Engine.Frame();
        Assert.Equal(0, Application.loadedLevel);
        Assert.Null(Object.FindObjectOfType<GameController>());
        // The title only moves if time runs, so a changed position confirms the main menu restored
        // the time scale.
        var title = Object.FindObjectOfType<Allanimations>().Title.transform;
        float y = title.position.y;
        Engine.Run(3f);
        Assert.Equal(1f, Time.timeScale);
        Assert.NotEqual(y, title.position.y);

        // Next from the win panel of the newest level: the reward and the unlock are not repeated.
        PlayerPrefs.SetInt("Levelunlocked", 14);
        gc = Drive(14);
        GameController.comptri = true;
        Engine.Run(0.3f);
        int coins = PlayerPrefs.GetInt("coins");
        // Next loads scene 0 with the following level selected. The coins stay as the completion
        // left them, and the unlock, already at 15, does not move again.
        gc.Next();
        Engine.Run(1f);
        Assert.Equal(0, Application.loadedLevel);
        Assert.Equal(15, PlayerPrefs.GetInt("LevelSelected"));
        Assert.Equal(1, PlayerPrefs.GetInt("lvlSelectiion"));
        Assert.Equal(coins, PlayerPrefs.GetInt("coins"));
        Assert.Equal(15, PlayerPrefs.GetInt("Levelunlocked"));
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void DrivingControlsSwitchByTheButtonSprite()
    {
        var gc = Drive(0);
        var image = gc.Controlexaswitchbtn.GetComponent<UnityEngine.UI.Image>();
        // The first press shows the previous controls, hides the switch, and sets the button to
        // sprite 1.
        gc.DrivingControls();
        Assert.Same(gc.Controlexaswitchimg[1], image.overrideSprite);
        Assert.True(gc.Previouscontrols.activeSelf);
        Assert.False(gc.Controlexaswitch.activeSelf);

        // The second press takes the UT branch: the driving controls give way to the other set.
        gc.Controls[0].SetActive(false);
        gc.Controls[3].SetActive(true);
        gc.DrivingControls();
        Assert.Same(gc.Controls[3], gc.Previouscontrols);
        Assert.False(gc.Controls[3].activeSelf);
        Assert.True(gc.Controlexaswitch.activeSelf);
        Assert.Same(gc.Controlexaswitchimg[0], image.overrideSprite);

        // The third press switches back.
        gc.DrivingControls();
        Assert.True(gc.Controls[3].activeSelf);
        Assert.False(gc.Controlexaswitch.activeSelf);
        Assert.Same(gc.Controlexaswitchimg[1], image.overrideSprite);

        // The joystick calls swap which of the first two controls is active.
        gc.joystickOn();
        Assert.Equal(new[] { false, true }, Active(gc.Controls).Take(2));
        gc.joystickOff();
        Assert.Equal(new[] { true, false }, Active(gc.Controls).Take(2));
    }

    [Fact]
    public void WaterTurnsOnTheCurrentLevelsWater()
    {
        var gc = Drive(9);
        gc.WaterAbc();
        // Only the current level's water is turned on, and exactly one level has it.
        Assert.True(gc.Levels[9].GetComponent<LevelManager1>().water.activeSelf);
        Assert.Equal(1, gc.Levels.Count(l => l.GetComponent<LevelManager1>().water.activeSelf));
    }
}
