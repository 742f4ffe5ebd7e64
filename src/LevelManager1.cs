using UnityEngine;

/// <summary>
/// Lives in each Levels[n] object. GameController reaches the awake one through _inst: once the
/// intro is over it shows the level's objective, and StartGame starts the countdown.
/// </summary>
public class LevelManager1 : MonoBehaviour {

	public static LevelManager1 _inst;
	public GameObject water;

	void Awake () {
		_inst = this;
	}

	public void startwait () {
		GameController gc = GameController._instance;
		gc.Skipbtn.SetActive (false);
		gc.Objectivetxt.text = gc.Objectivelevels [gc.LevelNo];
		gc.Panels [4].SetActive (true);
	}

	public void StartGame () {
		GameController gc = GameController._instance;
		gc.timecounter = gc.Leveltime [gc.LevelNo];
		GameController.timestart = true;
	}

	public void waterOn () {
		water.SetActive (true);
	}
}
