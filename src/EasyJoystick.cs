using UnityEngine;

public class Finger  {
	public int			fingerIndex;
	
	// the number of taps// if the finger is touching the screen, a count >= 1
	public int 			touchCount;
	
	// start position of the finger on the screen
	public Vector2 		startPosition;

	// for complex swipe, we need to record the start position. We need ton compare the actuel value to the precedent
	public Vector2		complexStartPosition;
	
	// current position of the finger on the screen
	public Vector2 		position;
	
	// delta since the last update
	public Vector2 		deltaPosition;
	
	// mouvement
	public Vector2		oldPosition;
	
	// the number of taps
	public int 			tapCount;
	
	// amount of time that has passed since the last state change
	public float 		deltaTime;
	
	public TouchPhase 	phase;
	
	public EasyTouch.GestureType gesture;
	
	public GameObject 	pickedObject;
	
}

/// <summary>
/// Lazy singleton. The getter first looks for an existing T in the scene; only when none exists
/// does it create a new GameObject, and only that created instance gets Init() called.
/// </summary>
public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T> {
    private static T m_Instance = null;

    public static T instance {
        get {
            if ( m_Instance == null ) {
                m_Instance = FindObjectOfType(typeof (T)) as T;
                if ( m_Instance == null ) {
                    m_Instance = new GameObject("Singleton of " + typeof (T).ToString(), typeof (T)).GetComponent<T>();
                    m_Instance.Init();
                }
            }
            return m_Instance;
        }
    }

    /// <summary>
    /// Claims the slot only when it is empty, so a second T that wakes later does not replace the
    /// first.
    /// </summary>
    void Awake() {
        if ( m_Instance == null ) {
            m_Instance = this as T;
        }
    }

    public virtual void Init() {
    }

    /// <summary>
    /// Cleared on quit so that a later access looks the instance up again.
    /// </summary>
    void OnApplicationQuit() {
        m_Instance = null;
    }
}

/// <summary>
/// EasyJoystick is moving joystick, independant.
/// </summary>
public class MovingJoystick  {
	public string			joystickName; 			// balanceJoystick
	public Vector2			joystickAxis; 			// (0.0, 0.0)
	public Vector2			joystickValue; 			// (0.0, 0.0)

	public EasyJoystick		joystick;
	
	/// <summary>
	/// The joystick axis as an angle.
	/// </summary>
	/// <returns>The angle.</returns>
	/// <param name="inDegree">If set to <c>true</c> in degree.</param>
	public float Axis2Angle( bool inDegree = true )
	{
		// Atan2(x, y) measures from +Y toward +X: axis (0,1) gives 0, (1,0) gives 90 degrees.
		float angle = Mathf.Atan2( joystickAxis.x, joystickAxis.y );
		if( inDegree ) angle *= Mathf.Rad2Deg;
		
		return angle;
	}
}
