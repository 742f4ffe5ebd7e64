/*
 * Flies a coin image to the coin counter whenever a coin is picked up. The static flag set by the
 * coin trigger is polled in Update, which shows the image, plays the sound, tweens it to the
 * counter, adds one to the saved level coins and clears the flag. The Delay coroutine then waits
 * for the image to arrive and sends it back hidden.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Coinsanimation : MonoBehaviour {

	public GameObject animobject;
	public static bool coinscollection;
	public GameObject coinsicon;
	public Vector3 orignalpos;
	public AudioSource coinssounds;
	// Use this for initialization
	void Start () {
		animobject.SetActive (false);
		orignalpos = animobject.transform.position;
	}
	
	// Update is called once per frame
	void Update () {

		if (coinscollection == true) {
			animobject.SetActive (true);
			coinssounds.Play ();
			iTween.MoveTo(animobject, iTween.Hash("x", coinsicon.transform.position.x, "y", coinsicon.transform.position.y, "z", coinsicon.transform.position.z, "time",0.6f));
			PlayerPrefs.SetInt ("lvlcoins", PlayerPrefs.GetInt ("lvlcoins") + 1);
			// Clearing here makes each raise count once, so two pickups in one frame raise the
			// flag once and add one coin.
			coinscollection = false;

			StartCoroutine (Delay ());
		}
	}

	IEnumerator Delay()
	{
		// The image goes back only once its flight is within 30 units of the counter.
		while (Mathf.Abs (coinsicon.transform.position.x - animobject.transform.position.x) > 30f || Mathf.Abs (coinsicon.transform.position.y - animobject.transform.position.y) > 30f)
			yield return null;
		yield return new WaitForSeconds (0.2f);
		iTween.MoveTo(animobject, iTween.Hash("x", orignalpos.x, "y", orignalpos.y, "z", orignalpos.z, "time",0.1f));
		if (animobject.transform.position.x - orignalpos.x <= 30f || animobject.transform.position.x - orignalpos.x >= -30) {
			if (animobject.transform.position.y - orignalpos.y <= 30f || animobject.transform.position.y - orignalpos.y >= -30) {
				animobject.GetComponent<Image> ().enabled = false;
				yield return new WaitForSeconds (0.1f);
				animobject.GetComponent<Image> ().enabled = true;
				animobject.SetActive (false);
				print ("done");
			}
		}
	}

}
