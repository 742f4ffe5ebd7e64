/*
 * Cycles a UI Image through frames at five per second, looping by time modulo frame count.
 */
using UnityEngine;
using UnityEngine.UI;

public class gifplayer : MonoBehaviour {

	public Sprite[] frames;
	private float framesPerSecond = 5.0f;
	
	void Update () {

		int index = (int)((Time.time * framesPerSecond) % frames.Length);
		GetComponent<Image>().overrideSprite = frames[index];
	}
}
