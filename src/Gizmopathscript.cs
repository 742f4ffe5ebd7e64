/*
 * Draws the path in the editor. On each gizmo pass, the direct children of this object are
 * collected in order into path_objs and joined by lines in raycolor.
 */
using UnityEngine;
using System.Collections.Generic;

public class Gizmopathscript : MonoBehaviour { 

    public Color raycolor = Color.blue;  
    Transform pathRoot;
    public List<Transform> path_objs = new List<Transform>();

    void OnDrawGizmos()
    {   
        Gizmos.color = raycolor;
        // GetComponentInChildren checks the object itself first, so this is the object's own
        // transform, and iterating it yields its direct children.
        pathRoot = GetComponentInChildren<Transform>();
        path_objs.Clear();
        foreach (Transform path_obj in pathRoot)
        { 
            if (path_obj != this.transform)
            {
                path_objs.Add(path_obj);
            }
        }
        for (int i = 0; i <= path_objs.Count - 1; i++)
        {  
            Vector3 pos = path_objs[i].position;
            // The first point only starts the line and gets no sphere.
            if (i > 0)
            {
                Vector3 prev = path_objs[i - 1].position;
                Gizmos.DrawLine(prev, pos);
                Gizmos.DrawWireSphere(pos, 0.3f);
            }  
        }
    } 

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
