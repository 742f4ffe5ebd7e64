// Stand-in for the game's ad service: it shows no real ad, only logs that an interstitial was shown.
using UnityEngine;

public static class AdsTest
{
    public static void _ShowAdmobIntertitial()
    {
        Debug.Log("AdsTest: interstitial shown");
    }
}
