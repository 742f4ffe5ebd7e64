/*
 * Runs one gameplay level. Start reads the selected level from PlayerPrefs, shows its intro scene,
 * picks which vehicle objects are live and schedules Skipanim, which swaps in the level object and
 * tells LevelManager1 to begin. StartGame then shows the HUD, restores the sound setting and,
 * through Loaddelay, starts the level manager and weather. Update counts down timecounter and
 * reacts to the static comptri and failtri flags by scheduling Complete or Fail, which freeze
 * time, hide the controls and show a result panel. Pause/Resume and Help/Helpcontinue share
 * Loadedpanels to remember which objects to show again, and most screens stop play by setting
 * Time.timeScale to 0.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using EasyRoads3D;

public class GameController : MonoBehaviour
{
	public GameObject[] Levels;
	public GameObject[] StartScene;
    public GameObject[] Controls;
    public GameObject Controlexaswitch;
    public GameObject[] Panels;
	public GameObject[] Loadedpanels;
	public GameObject RCCCamera;
    public GameObject Map;
    public int[] Leveltime;
    public GameObject Presentvahicle;
    public GameObject Loading;
    public GameObject Previouscontrols;
    public GameObject Controlexaswitchbtn;
    public Sprite[] Controlexaswitchimg;
    public GameObject Progressbarpanel;
    public GameObject Skipbtn;
    public GameObject[] Weather;
    public Slider Progressbar;


	/// <summary>
	/// Read from the "LevelSelected" preference in Start. It indexes StartScene, Levels and
	/// Objectivelevels, so each needs an entry for it. Only values 0 to 14 get a vehicle setup and
	/// a scheduled start.
	/// </summary>
	public int LevelNo;
	public string LevelManager;
	public string[] Objectivelevels;
	public Text Objectivetxt;
	public Text Helptxt;
	public Text TimeTxt;
    public GameObject Collissionbar;
    public Text Collissiontxt;
	/// <summary>
	/// Seconds left in the level. Update lowers it by scaled frame time only while timestart is
	/// set, so it stands still whenever timeScale is 0.
	/// </summary>
	public float timecounter;
	public GameObject policeSound;
	public GameObject soundon;
	public GameObject soundoff;
	public GameObject[] PoliceLight;
	public GameObject[] PoliceLight1;
	public Text[] Cashtext;
    /// <summary>
    /// These flags are static, so their values are shared by every instance and outlive a scene
    /// load. Start clears all three before each level.
    /// </summary>
    public static bool timestart;
    public static bool comptri;
    public static bool failtri;
    public GameObject[] vehicle_on;
	public GameObject trafficSound;
    public GameObject[] truckControl;
    public GameObject[] truckControl2;
    public GameObject[] truckControl3;

    /// <summary>
    /// Set by the first Skipanim call, so the skip button and the scheduled call cannot both start
    /// the level.
    /// </summary>
    bool skip;

    /// <summary>
    /// Assigned in Start. soundOn and soundOff read PoliceLight1 through it.
    /// </summary>
    public static GameController _instance;

    void Start()
	{
        
        Skipbtn.SetActive (true);
        Panels [0].SetActive (false);

        _instance = this;

        // The four position preferences are reset to 0 at each level start.
        PlayerPrefs.SetFloat ("x", 0);
        PlayerPrefs.SetFloat ("y", 0);
        PlayerPrefs.SetFloat ("x1", 0);
        PlayerPrefs.SetFloat ("y1", 0);

        // Defaults to level 0 when no selection has been saved.
        LevelNo = (PlayerPrefs.GetInt ("LevelSelected", 0));
        comptri = false;
		failtri = false;
		timestart = false;
		StartScene [LevelNo].SetActive (true);
		LevelManager = "LevelManager" + LevelNo;
        Map.SetActive(false);




        // Each branch pairs levels that share a vehicle setup; for example, level 12 takes the LM3
        // branch. Every branch schedules Skipanim after 9.8 seconds, so the intro ends by itself
        // if the player does not skip it.
        if (LevelNo == 0 || LevelNo == 7) { 
			LM1 ();
			Invoke ("Skipanim", 9.8f);
		}
		else if (LevelNo == 1 || LevelNo == 8) {
			LM1 ();
			Invoke ("Skipanim", 9.8f);
		} else if (LevelNo == 2 || LevelNo == 12) {
			LM3 ();
			Invoke ("Skipanim", 9.8f);
		} else if (LevelNo == 3 || LevelNo == 13) {
			LM4 ();
			Invoke ("Skipanim", 9.8f);
		} else if (LevelNo == 4 || LevelNo == 10) {
            LM4 ();
			Invoke ("Skipanim", 9.8f);
		} else if (LevelNo == 5 || LevelNo == 9) {
			LM4 ();
			Invoke ("Skipanim", 9.8f);
		} else if ((LevelNo == 6) || (LevelNo == 11)|| (LevelNo == 14)) {
			LM6 ();
			Invoke ("Skipanim", 9.8f);
		}

    }
	void Update()
	{
		
		// While comptri stays set, both invokes are scheduled again every frame. Complete clears
		// the flag.
		if (comptri == true) {
			Panels [0].SetActive (false);
          
            Invoke ("Complete", 0.1f);
			Invoke ("EndLevel", 0f);
		}
        // The countdown runs unless both flags are set at once, so it keeps going after just one
        // of them is raised. Clearing timestart is what stops it.
        if ((comptri == false || failtri == false))
        {
            if (timestart == true)
            {
                timecounter -= Time.deltaTime;
                // The cast truncates, so 59.7 seconds shows as 59.
                TimeTxt.text =  "" + (int)timecounter;
                // Failure fires once fewer than one second remains: at 0.9 the text reads 0 and
                // failtri is set.
                if (timecounter < 1)
                {
                    failtri = true;

                }
            }
        }
        if (failtri == true)
        {
            // Fail is scheduled again each frame while failtri is set, until it runs and clears
            // the flag.
            Invoke("Fail", 2f);
        }


    }

    /// <summary>
    /// Invoked once the level is complete: the countdown stops.
    /// </summary>
    void EndLevel()
    {
        timestart = false;
    }

   /// <summary>
   /// Ends the intro for the current level. The first call hides StartScene[LevelNo] and activates
   /// Levels[LevelNo]; 0.1 seconds later, waitstart notifies LevelManager1. Later calls do nothing.
   /// </summary>
   public  void Skipanim()
    {
        if (!skip)
        {
            if ((LevelNo == 0) || (LevelNo == 1) || (LevelNo == 2) || (LevelNo == 3) || (LevelNo == 4) || (LevelNo == 5) || (LevelNo == 6) || (LevelNo == 7) || (LevelNo == 8) || (LevelNo == 9) || (LevelNo == 10) || (LevelNo == 11) || (LevelNo == 12) || (LevelNo == 13) || (LevelNo == 14))
            {
                StartScene[LevelNo].SetActive(false);
                Levels[LevelNo].SetActive(true);
            }
            Invoke("waitstart", 0.1f);
            skip = true;
        }
    }
    void waitstart()
    {
        if ((LevelNo == 0) || (LevelNo == 1) || (LevelNo == 2) || (LevelNo == 3) || (LevelNo == 4) || (LevelNo == 5) || (LevelNo == 6) || (LevelNo == 7) || (LevelNo == 8) || (LevelNo == 9) || (LevelNo == 10) || (LevelNo == 11) || (LevelNo == 12) || (LevelNo == 13) || (LevelNo == 14))
        {
            // Runs 0.1 seconds after Skipanim has activated the level object.
            LevelManager1._inst.startwait();
        }
    }
	/// <summary>
	/// Starts play after the intro. It unfreezes time, shows the HUD Panels[0] and hides Panels[4],
	/// then Loaddelay starts the level manager.
	/// </summary>
	public void StartGame(){
        Map.SetActive (true);
        Time.timeScale = 1f;
        Panels[0].SetActive(true);
        Panels [4].SetActive (false);
        
        Invoke ("Loaddelay", 0f);
        trafficSound.SetActive (true);

        // With no "soundd" key saved, the police siren object starts on. A saved "p" of 1 or 2
        // then applies soundOn or soundOff; any other value leaves the sound objects as they are.
        if (!PlayerPrefs.HasKey ("soundd"))
        {
			policeSound.SetActive (true);
		}
        if (PlayerPrefs.GetInt("p") == 1)
        {
            soundOn();
            print("p1");
        }
        else if (PlayerPrefs.GetInt("p") == 2)
        {
            soundOff();
            print("p2");
        }
        
	}
	public void WaterAbc(){
        // Looks the level manager up by type on each call rather than through LevelManager1._inst.
        LevelManager1 levelManager = FindObjectOfType<LevelManager1>();
        levelManager.waterOn();
    }
    /// <summary>
    /// LM1 to LM7 pick which vehicle_on objects are live. LM1 and LM3 set the same four. LM2 also
    /// touches index 5, so vehicle_on needs six entries when it is used; the others use indices 0
    /// to 4.
    /// </summary>
    public void LM1()
    {
        vehicle_on[0].SetActive(true);
        vehicle_on[1].SetActive(true);
        vehicle_on[2].SetActive(true);
        vehicle_on[4].SetActive(false);
    }
    public void LM2()
    {
        vehicle_on[0].SetActive(false);
        vehicle_on[1].SetActive(true);
        vehicle_on[2].SetActive(true);
        vehicle_on[4].SetActive(false);
        vehicle_on[5].SetActive(true);
    }
    public void LM3()
    {
        vehicle_on[0].SetActive(true);
        vehicle_on[1].SetActive(true);
        vehicle_on[2].SetActive(true);
        vehicle_on[4].SetActive(false);
    }
    public void LM4()
    {
        vehicle_on[0].SetActive(false);
        vehicle_on[1].SetActive(false);
        vehicle_on[2].SetActive(true);
        vehicle_on[3].SetActive(true);
        vehicle_on[4].SetActive(false);
    }
    public void LM5()
    {
        vehicle_on[0].SetActive(false);
        vehicle_on[1].SetActive(false);
        vehicle_on[2].SetActive(true);
        vehicle_on[3].SetActive(false);
        vehicle_on[4].SetActive(false);
    }
    public void LM6()
    {
        vehicle_on[0].SetActive(false);
        vehicle_on[1].SetActive(false);
        vehicle_on[2].SetActive(true);
        vehicle_on[3].SetActive(false);
        vehicle_on[4].SetActive(false);
    }


    public void LM7()
    {
        vehicle_on[0].SetActive(false);
        vehicle_on[1].SetActive(false);
        vehicle_on[2].SetActive(false);
        vehicle_on[3].SetActive(false);
        vehicle_on[4].SetActive(true);
    }

    /// <summary>
    /// Every level from 0 to 14 gets the same treatment: LevelManager1's StartGame followed by the
    /// first three Weather objects. Any other LevelNo does nothing.
    /// </summary>
    void Loaddelay()
	{
		if (LevelNo == 0 || LevelNo == 7){
            LevelManager1._inst.StartGame ();
            Weather[0].SetActive(true);
            Weather[1].SetActive(true);
            Weather[2].SetActive(true);
        }
        else if (LevelNo == 1 || LevelNo == 8) {
            LevelManager1._inst.StartGame ();
            Weather[0].SetActive(true);
            Weather[1].SetActive(true);
            Weather[2].SetActive(true);
        } else if (LevelNo == 2 || LevelNo == 12) {
            LevelManager1._inst.StartGame ();
            Weather[0].SetActive(true);
            Weather[1].SetActive(true);
            Weather[2].SetActive(true);
        } else if (LevelNo == 3 || LevelNo == 13) {
            print("hello");
            LevelManager1._inst.StartGame ();
            Weather[0].SetActive(true);
            Weather[1].SetActive(true);
            Weather[2].SetActive(true);
        } else if (LevelNo == 4 || LevelNo == 10) {
            print("hello4");
            LevelManager1._inst.StartGame ();
            Weather[0].SetActive(true);
            Weather[1].SetActive(true);
            Weather[2].SetActive(true);
        } else if (LevelNo == 5 || LevelNo == 9) {
            LevelManager1._inst.StartGame ();
            Weather[0].SetActive(true);
            Weather[1].SetActive(true);
            Weather[2].SetActive(true);
        } else if (LevelNo == 6 || LevelNo == 11 || LevelNo == 14) {
            print("hello6");
            LevelManager1._inst.StartGame ();
            Weather[0].SetActive(true);
            Weather[1].SetActive(true);
            Weather[2].SetActive(true);
        }
    }
    /// <summary>
    /// The help panel hides every visible control, the HUD, the loading screen, the map and the
    /// progress bar. It records them in Loadedpanels so Helpcontinue can show them again, then
    /// freezes time.
    /// </summary>
    public void Help()
    {
        // Objectivelevels is indexed by LevelNo, so it needs an entry for every level.
        Helptxt.text = Objectivelevels[LevelNo];
        Panels [5].SetActive (true);
        for (int i=0;i<=Controls.Length-1;  i++)
        {
            if (Controls[i].activeInHierarchy)
            {
                // Loadedpanels is laid out as Controls first, then the HUD at Controls.Length,
                // Loading at +1, the map at +2 and the progress bar at +3. It needs at least
                // Controls.Length + 4 slots.
                Loadedpanels[i] = Controls[i];
                Controls[i].SetActive(false);
                print("all false");
            }
            else
            {
                Loadedpanels[i] = null;
            }
        }
        // The HUD is stored whether or not it was showing, so Helpcontinue always brings it back.
        Loadedpanels[Controls.Length] = Panels[0];
        Panels[0].SetActive(false);
        if (Loading.activeInHierarchy)
        {
            Loadedpanels[(Controls.Length + 1)] = Loading;
            Loading.SetActive(false);
        }
        if (Map.activeInHierarchy)
        {
            Loadedpanels[(Controls.Length + 2)] = Map;
            Map.SetActive(false);
        }
        
        if (Progressbarpanel.activeInHierarchy)
        {
            Loadedpanels[(Controls.Length + 3)] = Progressbarpanel;
           print("progress bar---");
            Progressbarpanel.SetActive(false);
        }
        // Freezing time also makes Time.deltaTime zero, which halts the countdown in Update until
        // Helpcontinue restores timeScale to 1.
        Time.timeScale = 0f;
    }
    /// <summary>
    /// Controls[0] and Controls[1] are alternatives: joystickOn shows the second, joystickOff the
    /// first.
    /// </summary>
    public void joystickOn()
    {
        Controls[0].SetActive(false);
        Controls[1].SetActive(true);
    }
    public void joystickOff()
    {
        Controls[0].SetActive(true);
        Controls[1].SetActive(false);
    }
    public void Helpcontinue()
    {
        Panels[5].SetActive(false);
        Time.timeScale = 1f;
        // Every non-null slot is reactivated, including any filled by an earlier Pause.
        for (int i = 0; i <= Loadedpanels.Length-1; i++)
        {
            if (Loadedpanels[i] != null)
            {
                Loadedpanels[i].SetActive(true);
            }
        }
    }
    /// <summary>
    /// Runs 0.1 seconds after Update sees comptri. It stops the traffic sound, hides the first four
    /// controls, the HUD and the map, freezes time and shows the result panel Panels[1].
    /// </summary>
    public void Complete()
	{
        trafficSound.SetActive (false);
        comptri = false;
        Loading.SetActive (false);
        Progressbarpanel.SetActive(false);
        Controls [0].SetActive (false);
		Controls [1].SetActive (false);
		Controls [2].SetActive (false);
		Controls [3].SetActive (false);
        Map.SetActive(false);
        Time.timeScale = 0f;
		Panels [1].SetActive (true);
		Panels [0].SetActive (false);
		// Random.Range with ints excludes the upper bound, so the roll is 100 to 299, multiplied
		// by the selected level plus one. Selected level 2 with a roll of 150 gives 450 coins.
		int reward = (Random.Range (100, 300)*(PlayerPrefs.GetInt ("LevelSelected", 0) + 1));
		PlayerPrefs.SetInt ("coins", PlayerPrefs.GetInt ("coins") + reward);
		Cashtext [0].text = reward.ToString ();
		Cashtext [1].text = PlayerPrefs.GetInt ("coins").ToString ();

        // Only finishing the highest unlocked level unlocks the next, so replaying an earlier
        // level leaves progress unchanged. With Levelunlocked 3 and LevelSelected 3, it becomes 4.
        if (PlayerPrefs.GetInt("Levelunlocked", 0) == PlayerPrefs.GetInt("LevelSelected", 0))
        {
            PlayerPrefs.SetInt("Levelunlocked", (PlayerPrefs.GetInt("Levelunlocked", 0) + 1));
        }

        Map.SetActive(false);
        AdsTest._ShowAdmobIntertitial();
                 
    }
	/// <summary>
	/// Shows an interstitial ad, then freezes time, hides the HUD, controls, map and bars, and
	/// shows the failure panel Panels[2]. Clearing failtri stops Update from scheduling it again.
	/// </summary>
	public void Fail()
	{
        AdsTest._ShowAdmobIntertitial();
        trafficSound.SetActive(false);
        failtri = false;
        Progressbarpanel.SetActive(false);
        Loading.SetActive(false);
        Time.timeScale = 0f;
		Panels [0].SetActive (false);
		Controls [0].SetActive (false);
		Controls [1].SetActive (false);
		Controls [2].SetActive (false);
        Controls [3].SetActive (false);
        Map.SetActive(false);
        Panels [2].SetActive (true);
        Map.SetActive(false);
    }
	/// <summary>
	/// soundOn and soundOff mirror each other. One switches the siren and the chosen vehicle's
	/// police lights off and saves "p" as 1; the other switches them on and saves 2, and StartGame
	/// replays the saved choice.
	/// </summary>
	public void soundOn()
	{

        policeSound.SetActive (false);
        // Only the first matching branch runs. A missing "Vehicle0" key reads as 0, so that branch
        // wins by default.
        if (PlayerPrefs.GetInt("Vehicle0") == 0)
        {
            PoliceLight[0].SetActive(false);
            _instance.PoliceLight1[0].SetActive(false);
        }
        else if (PlayerPrefs.GetInt("Vehicle1") == 1)
        {
            PoliceLight[1].SetActive(false);
            _instance.PoliceLight1[1].SetActive(false);
        }
        else if (PlayerPrefs.GetInt("Vehicle2") == 2)
        {
            PoliceLight[2].SetActive(false);
            _instance.PoliceLight1[2].SetActive(false);
        }
        soundon.SetActive (false);
		soundoff.SetActive (true);
		PlayerPrefs.SetInt ("p",1);
        print("p11");
	}
	public void soundOff()
	{


		policeSound.SetActive (true);
        if (PlayerPrefs.GetInt("Vehicle0") == 0)
        {
            PoliceLight[0].SetActive(true);
            _instance.PoliceLight1[0].SetActive(true);
        }
        else if (PlayerPrefs.GetInt("Vehicle1") == 1)
        {
            PoliceLight[1].SetActive(true);
            _instance.PoliceLight1[1].SetActive(true);
        }
        else if (PlayerPrefs.GetInt("Vehicle2") == 2)
        {
            PoliceLight[2].SetActive(true);
            _instance.PoliceLight1[2].SetActive(true);
        }
        soundon.SetActive (true);
		soundoff.SetActive (false);
		PlayerPrefs.SetInt ("p",2);
        print("p22");
	}
	/// <summary>
	/// Freezes play and records in Loadedpanels which controls and panels were showing, so Resume
	/// can restore them.
	/// </summary>
	public void Pause()
	{
        trafficSound.SetActive (false);
		Panels [3].SetActive (true);
        Map.SetActive (false);
        Time.timeScale = 0f;
        // As in Help, inactive slots are cleared so an entry saved by an earlier pause or help is
        // not shown again on Resume.
        for (int i = 0; i <= Controls.Length-1; i++)
        {
            if (Controls[i].activeInHierarchy)
            {
                Loadedpanels[i] = Controls[i];
                Controls[i].SetActive(false);
            }
            else
            {
                Loadedpanels[i] = null;
            }
        }
        Loadedpanels[Controls.Length] = Panels[0];
        Panels[0].SetActive(false);
        if (Loading.activeInHierarchy)
        {
            Loadedpanels[(Controls.Length + 1)] = Loading;
            Loading.SetActive(false);
        }
        // The map is hidden without being stored in its slot; Resume activates it itself.
        if (Map.activeInHierarchy)
        {
            Map.SetActive(false);
        }
        if (Progressbarpanel.activeInHierarchy)
        {
            Loadedpanels[(Controls.Length + 3)] = Progressbarpanel;
            Progressbarpanel.SetActive(false);
        }
    }
	public void Resume()
	{
        trafficSound.SetActive (true);
        
		Map.SetActive (true);
        for (int i = 0; i <= Loadedpanels.Length-1; i++)
        {
            if (Loadedpanels[i] != null)
            {
                Loadedpanels[i].SetActive(true);
            }
        }

       
        Time.timeScale = 1f;
        Panels [3].SetActive (false);
	}
    
    /// <summary>
    /// Reloads scene index 1. timeScale is reset first because Complete, Fail and Pause leave it at
    /// 0.
    /// </summary>
    public void Restart()
    {
        Time.timeScale = 1f;
        Application.LoadLevel(1);
        Map.SetActive(false);
    }
   
	public void MainMenu()
	{
		Time.timeScale = 1f;
		Application.LoadLevel (0);
        Map.SetActive(false);
    }
	/// <summary>
	/// Sets the "lvlSelectiion" preference, returns to scene 0 and advances LevelSelected by one.
	/// </summary>
	public void Next()
	{
        Time.timeScale = 1f;
        PlayerPrefs.SetInt ("lvlSelectiion", 1);
        Application.LoadLevel(0);
		PlayerPrefs.SetInt ("LevelSelected", PlayerPrefs.GetInt ("LevelSelected", 0) + 1);
    }
    /// <summary>
    /// Toggles between the normal controls and the Controlexaswitch layout, using the name of the
    /// button's current sprite as the state.
    /// </summary>
    public void DrivingControls()
    {
        // This compares the name of the sprite shown, which is overrideSprite once it is set.
        if (Controlexaswitchbtn.GetComponent<Image>().overrideSprite.name == "CAR1")
        {
            Controlexaswitchbtn.GetComponent<Image>().overrideSprite = Controlexaswitchimg[1];
            Previouscontrols.SetActive(true);
            Controlexaswitch.SetActive(false);

        }
        else if (Controlexaswitchbtn.GetComponent<Image>().overrideSprite.name == "UT")
        {
            // Whichever of Controls[0] or Controls[3] is active is remembered so the CAR1 branch
            // can show it again. If neither is active, the object stored earlier is the one
            // hidden.
            if (Controls[0].activeInHierarchy)
            {
                Previouscontrols = Controls[0];
            }
            else if (Controls[3].activeInHierarchy)
            {
                Previouscontrols = Controls[3];
                
            }
            Previouscontrols.SetActive(false);
            Controlexaswitch.SetActive(true);
            Controlexaswitchbtn.GetComponent<Image>().overrideSprite = Controlexaswitchimg[0];
        }
    }
}
