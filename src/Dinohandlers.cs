using UnityEngine;

public class Dinohandlers : MonoBehaviour {

    public GameObject[] Set1;
    public GameObject[] Set2;
    public GameObject[] Set3;
    public GameObject[] Set4;
    public GameObject[] Set5;
	public Animation run;
	private int dinoIndex;
	private int setRoll;

    // Use this for initialization
    void Start () {

		// Each of the five sets shows a creature with even odds; integer Random.Range excludes its
		// maximum, so setRoll is 0 or 1.
		for (int i = 0; i <= 4; i++) {
			setRoll = Random.Range (0, 2);
			print (setRoll);
			if (setRoll == 1) {
				// Picks index 0 to 4, so every set array needs at least five entries.
				dinoIndex = Random.Range (0, 5);

				if (i == 0) {
					Set1 [dinoIndex].SetActive (true);
					
				} else if (i == 1) {
					Set2 [dinoIndex].SetActive (true);

				} else if (i == 2) {
					Set3 [dinoIndex].SetActive (true);

				} else if (i == 3) {
					Set4 [dinoIndex].SetActive (true);

				} else if (i == 4) {
					Set5 [dinoIndex].SetActive (true);

				}
			}

		}

	}
	
    // Update is called once per frame
    void Update () {
		
	}
}
