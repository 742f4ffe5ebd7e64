// Stand-in for the Unity player loop (Unity can't be had here). Engine is the host's side of it, a
// stand-in-only class: the example and the tests build scenes in code and call Engine.Frame or
// Engine.Run to play frames. Time, Application, Debug and PlayerPrefs behave as Unity's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        class PendingInvoke
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
        }

        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Object> s_Destroys = new List<Object>();
        static readonly Dictionary<int, Action> s_Scenes = new Dictionary<int, Action>();
        static int? s_PendingLevel;

        /// <summary>Called once a frame after the behaviours' messages, before destroys (culling groups use it).</summary>
        internal static event Action LateFrame;

        internal static void Register(GameObject go) { s_Objects.Add(go); }
        internal static void Unregister(GameObject go) { s_Objects.Remove(go); }
        internal static void QueueDestroy(Object obj) { if (!s_Destroys.Contains(obj)) s_Destroys.Add(obj); }

        internal static IEnumerable<GameObject> Objects() { return s_Objects.ToList(); }

        internal static IEnumerable<Component> ActiveComponents()
        {
            return s_Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).Where(c => c).ToList();
        }

        /// <summary>Marks a GameObject as an asset (a prefab): it is out of the scene, gets no messages and is not found.</summary>
        public static T Prefab<T>(T obj) where T : Object
        {
            var go = obj is GameObject g ? g : ((Component)(Object)obj).gameObject;
            foreach (var t in go.Tree())
                t.m_IsPrefab = true;
            return obj;
        }

        /// <summary>Registers the code that builds scene n; Application.LoadLevel(n) runs it.</summary>
        public static void RegisterScene(int index, Action build) { s_Scenes[index] = build; }

        /// <summary>Loads scene n at once, as the player does at start.</summary>
        public static void LoadScene(int index)
        {
            ClearScene();
            Application.loadedLevel = index;
            if (s_Scenes.TryGetValue(index, out var build))
                build();
        }

        /// <summary>Destroys every object and forgets time, prefs, invokes, log handlers, shader globals, quality level and GUI input: a fresh player.</summary>
        public static void Reset()
        {
            ClearScene();
            s_Scenes.Clear();
            s_PendingLevel = null;
            LateFrame = null;
            Time.Reset();
            PlayerPrefs.DeleteAll();
            Application.Reset();
            Shader.Reset();
            QualitySettings.Reset();
            GUILayout.BeginPass();
            GUILayout.EndPass();
        }

        static void ClearScene()
        {
            foreach (var go in s_Objects.ToList())
                if (go && go.transform.parent == null)
                    Object.DestroyImmediate(go);
            s_Objects.Clear();
            s_Invokes.Clear();
            s_Coroutines.Clear();
            s_Destroys.Clear();
        }

        /// <summary>Plays frames of the given length until that many seconds of real time have passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += deltaTime)
                Frame(deltaTime);
        }

        /// <summary>
        /// One frame: first a level load asked for since the last frame, so the old scene plays no
        /// more; then Start where due, Update, due invokes and coroutines, OnGUI and OnDrawGizmos,
        /// and deferred destroys.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            if (s_PendingLevel.HasValue)
            {
                int level = s_PendingLevel.Value;
                s_PendingLevel = null;
                LoadScene(level);
            }
            Time.Advance(deltaTime);
            var behaviours = Behaviours();
            foreach (var b in behaviours)
                if (!b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    b.SendLifecycle("Start");
                }
            foreach (var b in behaviours)
                if (b && b.isActiveAndEnabled && b.m_Started)
                    b.SendLifecycle("Update");

            RunInvokes();
            RunCoroutines();
            GUILayout.BeginPass();
            foreach (var b in Behaviours())
                if (b.isActiveAndEnabled)
                    b.SendLifecycle("OnGUI");
            GUILayout.EndPass();
            Gizmos.Clear();
            foreach (var b in Behaviours())
                if (b.isActiveAndEnabled)
                    b.SendLifecycle("OnDrawGizmos");
            LateFrame?.Invoke();

            foreach (var obj in s_Destroys.ToList())
                Object.DestroyImmediate(obj);
            s_Destroys.Clear();
        }

        static List<MonoBehaviour> Behaviours() { return ActiveComponents().OfType<MonoBehaviour>().ToList(); }

        internal static void QueueLevel(int index) { s_PendingLevel = index; }

        internal static void QueueInvoke(MonoBehaviour target, string method, float delay)
        {
            s_Invokes.Add(new PendingInvoke { Target = target, Method = method, Due = Time.time + delay });
        }

        static void RunInvokes()
        {
            foreach (var invoke in s_Invokes.Where(i => i.Due <= Time.time).OrderBy(i => i.Due).ToList())
            {
                s_Invokes.Remove(invoke);
                if (invoke.Target && invoke.Target.gameObject.activeInHierarchy)
                    invoke.Target.CallMethod(invoke.Method, new object[0]);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, Routine = routine };
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        static void RunCoroutines()
        {
            foreach (var c in s_Coroutines.ToList())
            {
                if (!c.Owner || !c.Owner.gameObject.activeInHierarchy)
                    s_Coroutines.Remove(c);
                else if (c.ResumeFrame <= Time.frameCount && c.ResumeAt <= Time.time && s_Coroutines.Contains(c))
                    Step(c);
            }
        }

        static void Step(Coroutine c)
        {
            bool more;
            try
            {
                more = c.Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                s_Coroutines.Remove(c);
                return;
            }
            // WaitForSeconds waits on scaled time; any other value resumes on the next frame.
            c.ResumeFrame = Time.frameCount + 1;
            c.ResumeAt = c.Routine.Current is WaitForSeconds w ? Time.time + w.Seconds : 0f;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal float ResumeAt;
        internal int ResumeFrame;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>True while playing; the host may set it false to act as the editor (stand-in only).</summary>
        public static bool isPlaying { get; set; } = true;

        public static int loadedLevel { get; internal set; }

        /// <summary>Queues scene n: before the next frame runs, the scene's objects go and scene n is built.</summary>
        public static void LoadLevel(int index) { Engine.QueueLevel(index); }

        public static void Quit()
        {
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                b.SendLifecycle("OnApplicationQuit");
        }

        internal static void Log(string message, LogType type) { logMessageReceived?.Invoke(message, "", type); }

        internal static void Reset()
        {
            logMessageReceived = null;
            isPlaying = true;
            loadedLevel = 0;
        }
    }

    public static class Debug
    {
        public static void Log(object message, Object context = null) { Write(message, LogType.Log); }
        public static void LogWarning(object message, Object context = null) { Write(message, LogType.Warning); }
        public static void LogError(object message, Object context = null) { Write(message, LogType.Error); }
        public static void LogException(Exception exception, Object context = null) { Write(exception, LogType.Exception); }

        static void Write(object message, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            Application.Log(text, type);
        }
    }

    /// <summary>Kept in memory for the life of the process.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0) { return s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static void SetInt(string key, int value) { s_Values[key] = value; }
        public static float GetFloat(string key, float defaultValue = 0f) { return s_Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static void SetFloat(string key, float value) { s_Values[key] = value; }
        public static bool HasKey(string key) { return s_Values.ContainsKey(key); }
        public static void DeleteAll() { s_Values.Clear(); }
    }
}
