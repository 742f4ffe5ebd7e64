/*
 * Handles something entering this pickup, branching on this object's own tag: coins start the fly
 * animation and vanish, diamonds add to saved diamonds and vanish, and reachtop adds a coin on
 * every entry while staying in place.
 */
using UnityEngine;

public class coinstrigger : MonoBehaviour {

    void OnTriggerEnter(Collider other)

    {
        if (this.gameObject.tag == "coin" )
        {
			Coinsanimation.coinscollection = true;
            Destroy(this.gameObject);

        }
		else if (this.gameObject.tag == "diamond" )
		{
			PlayerPrefs.SetInt ("lvldiamonds", PlayerPrefs.GetInt ("lvldiamonds") + 1);
			Destroy(this.gameObject);
		}
		else if (this.gameObject.tag == "reachtop" )
		{
			Coinsanimation.coinscollection = false;
			PlayerPrefs.SetInt ("lvlcoins", PlayerPrefs.GetInt ("lvlcoins") + 1);
			print ("coin value:   "+PlayerPrefs.GetInt ("lvlcoins")) ;
		}
    }
}
