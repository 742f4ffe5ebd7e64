using UnityEngine;

public class coinrotation : MonoBehaviour {

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
        // Seven degrees per frame, so speed follows frame rate: 60 fps gives 420 degrees a second.
        transform.Rotate(Vector3.up * 7);
        

    }
}
