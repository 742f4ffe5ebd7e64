// Stand-in for the EasyTouch package, which no registry serves: only the types that
// EasyJoystick.cs names.
using UnityEngine;

public class EasyTouch : MonoBehaviour
{
    public enum GestureType { Tap, Drag, Swipe, None }
}

public class EasyJoystick : MonoBehaviour { }
