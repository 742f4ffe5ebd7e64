// Stand-in for the iTween tweening package, which no registry serves: a small working replacement
// of the members the scripts call, written from its callers. A tween is a component on its target
// that moves or scales it over the frames, eased, after its delay.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
    public enum EaseType { linear, easeInQuad, spring }

    public enum LoopType { none, pingPong }

    Hashtable m_Args;
    bool m_Scale, m_Running;
    float m_Duration, m_Delay, m_Elapsed;
    EaseType m_Ease;
    LoopType m_Loop;
    Vector3 m_From, m_To;

    /// <summary>Pairs of key and value; keys are read whatever their case.</summary>
    public static Hashtable Hash(params object[] args)
    {
        var table = new Hashtable(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2)
            table[args[i]] = args[i + 1];
        return table;
    }

    /// <summary>Moves the target's position to the x, y and z given; axes not given stay.</summary>
    public static void MoveTo(GameObject target, Hashtable args) { Launch(target, args, false); }

    /// <summary>Adds the x, y and z given to the target's scale.</summary>
    public static void ScaleAdd(GameObject target, Hashtable args) { Launch(target, args, true); }

    static void Launch(GameObject target, Hashtable args, bool scale)
    {
        var tween = target.AddComponent<iTween>();
        tween.m_Args = args;
        tween.m_Scale = scale;
        tween.m_Duration = Number(args, "time", 1f);
        tween.m_Delay = Number(args, "delay", 0f);
        var ease = args["easeType"];
        tween.m_Ease = ease is EaseType e ? e : ease == null ? EaseType.linear : (EaseType)Enum.Parse(typeof(EaseType), ease.ToString(), true);
        tween.m_Loop = args["loopType"] is LoopType l ? l : LoopType.none;
    }

    static float Number(Hashtable args, string key, float fallback)
    {
        return args.ContainsKey(key) ? Convert.ToSingle(args[key]) : fallback;
    }

    void Begin()
    {
        // A newer tween of the same kind takes the object over from a running one.
        foreach (var other in GetComponents<iTween>())
            if (other != this && other.m_Running && other.m_Scale == m_Scale)
                Destroy(other);
        m_Running = true;
        m_From = m_Scale ? transform.localScale : transform.position;
        m_To = m_From;
        string[] axes = { "x", "y", "z" };
        for (int i = 0; i < 3; i++)
            if (m_Args.ContainsKey(axes[i]))
                m_To[i] = (m_Scale ? m_From[i] : 0f) + Number(m_Args, axes[i], 0f);
    }

    void Update()
    {
        if (!m_Running)
        {
            m_Delay -= Time.deltaTime;
            if (m_Delay > 0f)
                return;
            Begin();
        }
        m_Elapsed += Time.deltaTime;
        float p = m_Duration > 0f ? Mathf.Clamp01(m_Elapsed / m_Duration) : 1f;
        Apply(Vector3.LerpUnclamped(m_From, m_To, Ease(p)));
        if (p < 1f)
            return;
        if (m_Loop == LoopType.pingPong)
        {
            var from = m_From;
            m_From = m_To;
            m_To = from;
            m_Elapsed -= m_Duration;
        }
        else
            Destroy(this);
    }

    void Apply(Vector3 value)
    {
        if (m_Scale)
            transform.localScale = value;
        else
            transform.position = value;
    }

    float Ease(float t)
    {
        switch (m_Ease)
        {
            case EaseType.easeInQuad:
                return t * t;
            case EaseType.spring:
                // A damped swing that overshoots the target and settles on it at t = 1.
                return 1f - (1f - t) * (1f - t) * Mathf.Cos(t * Mathf.PI * 2.5f);
            default:
                return t;
        }
    }
}
