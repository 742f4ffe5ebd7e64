using UnityEngine;

/// <summary>
/// Holds a V1 reference only; Start and Update do nothing.
/// </summary>
public class braking : MonoBehaviour {

    public GameObject V1;
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
