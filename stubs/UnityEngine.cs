// Stands in for Unity's engine (UnityEngine): its objects, audio and frame loop. Engine.Frame is the
// stand-in's own: the game runs the frames
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;

namespace UnityEngine;

public enum HideFlags { HideAndDontSave }
public enum FindObjectsInactive { Include }
public enum FindObjectsSortMode { None }
public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }

public class Object
{
    // The computer current when it was made
    internal readonly NetworkManager? owner = NetworkManager.Singleton;
    public string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    /// <summary>
    /// Searches only components added through AddComponent, keeping those with no owner or owned by
    /// the current NetworkManager. Unity searches every loaded object of that type.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        Engine.components.OfType<T>().Where(o => o.owner is null || o.owner == NetworkManager.Singleton).ToArray();

    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
        FindObjectsOfType<T>();

    // There is one scene here, nothing is unloaded
    public static void DontDestroyOnLoad(Object target) { }
}

public class GameObject : Object
{
    private readonly List<Component> components = new();

    public GameObject(string name = "") => this.name = name;

    public T AddComponent<T>() where T : Component
    {
        var component = (T)Activator.CreateInstance(typeof(T), true)!;
        component.gameObject = this;
        components.Add(component);
        Engine.components.Add(component);
        Engine.Send(component, "Awake");
        return component;
    }

    public bool TryGetComponent<T>(out T component)
    {
        component = components.OfType<T>().FirstOrDefault()!;
        return component != null;
    }
}

public class Component : Object
{
    internal bool started;
    public GameObject gameObject { get; internal set; } = null!;

    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
}

public class MonoBehaviour : Component
{
    // Runs to its first yield, then on in the frames once what it waits on is done
    public void StartCoroutine(IEnumerator routine)
    {
        // Any yielded value other than an unfinished AsyncOperation resumes on the next Frame, so
        // a timed wait would not wait as it does in Unity. Nothing is returned, unlike Unity,
        // which returns a Coroutine.
        if (routine.MoveNext()) Engine.routines.Add((routine, owner));
    }
}

public static class Engine
{
    internal static readonly List<Component> components = new();
    internal static readonly List<(IEnumerator Routine, NetworkManager? Owner)> routines = new();

    public static void Frame(float seconds)
    {
        Time.unscaledDeltaTime = seconds;
        foreach (var component in components.ToArray())
        {
            if (!component.started) Send(component, "Start");
            component.started = true;
            Send(component, "Update");
        }
        foreach (var routine in routines.ToArray())
            if (routine.Routine.Current is not AsyncOperation { isDone: false })
                NetworkManager.As(routine.Owner, () =>
                {
                    if (!routine.Routine.MoveNext()) routines.Remove(routine);
                });
    }

    // Unity's messages may be private. They run on their object's computer
    internal static void Send(Component component, string message) =>
        NetworkManager.As(component.owner, () => component.GetType()
            .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?.Invoke(component, null));
}

public static class Time
{
    public static float unscaledDeltaTime { get; internal set; }
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Abs(float f) => Math.Abs(f);
}

public class AsyncOperation
{
    public bool isDone { get; internal set; }
}

public sealed class AudioClip : Object
{
    public float length { get; internal set; }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, length = (float)lengthSamples / frequency };
}

public sealed class AudioSource : Component
{
    public AudioClip? clip { get; set; }
    public float time { get; set; }
    public float pitch { get; set; } = 1;
    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = clip != null;

    public void Stop()
    {
        isPlaying = false;
        time = 0;
    }

    // A song plays on in real time and stops at its end
    private void Update()
    {
        if (!isPlaying) return;
        // Time moves only by the seconds passed to Engine.Frame, scaled by pitch, and not by a
        // real audio device.
        time += Time.unscaledDeltaTime * pitch;
        if (time >= clip!.length) Stop();
    }
}
