/*
 * Plays the opening animation of the first scene: when build index 0 loads, Start slides the
 * title, button groups, panels, progress bar, arrows, settings and exit objects to the x and y of
 * marker objects with spring easing and staggered delays, and sets the play button pulsing. Each
 * moving object keeps its own z, and other scenes get no tweens.
 */
using UnityEngine;
using UnityEngine.UI;

public class Allanimations : MonoBehaviour {

    public GameObject Play;
    public GameObject Rightbtns;
    public GameObject Leftbtns;
    public GameObject Title;
    /// <summary>
    /// Marker objects: only their positions are read, once in Start, as tween targets.
    /// </summary>
    public GameObject Rightbtnsloc;
    public GameObject Titleloc;
    public GameObject Leftbtnsloc;
    public GameObject Bottompanel;
    public GameObject Progressbar;
    public GameObject arrows;
    public GameObject Bottompanelloc;
    public GameObject Progressbarloc;
    public GameObject arrowsloc;
    public GameObject Bottompanellevel;
    public GameObject Bottompanellevelloc;
    public GameObject Setting;
    public GameObject exit;
    public GameObject exitloc;
    // Use this for initialization
    void Start () {

        if (Application.loadedLevel == 0)
        { 
		// The title waits 1.5 s, later than the 0.6 s groups and the 1.3 s arrows, so it arrives
		// last.
		iTween.MoveTo(Title, iTween.Hash("x", Titleloc.transform.position.x, "y", Titleloc.transform.position.y, "easeType", "spring", "time", 2, "Delay", 1.5));
		iTween.MoveTo(Rightbtns, iTween.Hash("x", Rightbtnsloc.transform.position.x, "y", Rightbtnsloc.transform.position.y, "easeType", "spring", "time", 2, "Delay", 0.6));
		iTween.MoveTo(Leftbtns, iTween.Hash("x", Leftbtnsloc.transform.position.x, "y", Leftbtnsloc.transform.position.y, "easeType", "spring", "time", 2, "Delay", 0.6));
        // ScaleAdd grows x and y scale by 0.3 over 0.9 s, and pingPong plays that back and forth
        // without end, so the button keeps pulsing.
        iTween.ScaleAdd(Play, iTween.Hash("x", 0.3, "y",  0.3, "easeType", iTween.EaseType.easeInQuad,  "loopType", iTween.LoopType.pingPong, "time", 0.9, "Delay", 0));
			iTween.MoveTo(Progressbar, iTween.Hash("x", Progressbarloc.transform.position.x, "y", Progressbarloc.transform.position.y, "easeType", "spring", "time", 1, "Delay", 0.6));
			iTween.MoveTo(Bottompanel, iTween.Hash("x", Bottompanelloc.transform.position.x, "y", Bottompanelloc.transform.position.y, "easeType", "spring", "time", 1, "Delay", 0.6));
			iTween.MoveTo(arrows, iTween.Hash("x", arrowsloc.transform.position.x, "y", arrowsloc.transform.position.y, "easeType", "spring", "time", 2, "Delay", 1.3));
            iTween.MoveTo(Bottompanellevel, iTween.Hash("x", Bottompanellevelloc.transform.position.x, "y", Bottompanellevelloc.transform.position.y, "easeType", "spring", "time", 1, "Delay", 0.6));
            iTween.MoveTo(Setting, iTween.Hash("x", exitloc.transform.position.x, "y", exitloc.transform.position.y, "easeType", "spring", "time", 1, "Delay", 0.6));
            iTween.MoveTo(exit, iTween.Hash("x", exitloc.transform.position.x, "y", exitloc.transform.position.y, "easeType", "spring", "time", 1, "Delay", 0.6));

        }
        else if (Application.loadedLevel == 1)
        {
        }

    }
	// Update is called once per frame
	void Update () {
	
	}
}
