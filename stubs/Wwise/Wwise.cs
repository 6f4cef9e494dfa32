// Plain stand-in for the Wwise sound engine's Unity integration (AK.Wwise.Event/Switch, AkUnitySoundEngine,
// AKRESULT, AkAudioListener), written for the KatanaMod plug-in: only the members it uses. Nothing is played;
// every call is recorded in AkUnitySoundEngine.Calls so a host can see what the plug-in asked for.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT
{
    AK_NotImplemented = 0,
    AK_Success = 1,
    AK_Fail = 2,
    AK_InvalidParameter = 31,
}

public static class AkUnitySoundEngine
{
    public static readonly List<string> Calls = new List<string>();
    private static readonly HashSet<GameObject> registered = new HashSet<GameObject>();
    private static uint nextPlayingId = 1;

    // The 32-bit FNV-1 hash of the lower-cased name, as the sound engine derives ids from names.
    public static uint GetIDFromString(string name)
    {
        if (string.IsNullOrEmpty(name)) return 0;
        uint h = 2166136261u;
        foreach (char c in name.ToLowerInvariant())
        {
            h *= 16777619u;
            h ^= (byte)c;
        }
        return h;
    }

    private static AKRESULT Record(string call, GameObject go)
    {
        lock (Calls) Calls.Add(call);
        return go == null ? AKRESULT.AK_InvalidParameter : AKRESULT.AK_Success;
    }

    public static AKRESULT RegisterGameObj(GameObject gameObject)
    {
        if (gameObject != null) registered.Add(gameObject);
        return Record("RegisterGameObj " + gameObject?.name, gameObject);
    }

    public static bool IsRegistered(GameObject gameObject) => registered.Contains(gameObject);

    public static AKRESULT SetObjectPosition(GameObject gameObject, Vector3 position, Vector3 forward, Vector3 up) =>
        Record("SetObjectPosition " + gameObject?.name + " " + position, gameObject);

    public static AKRESULT SetSwitch(uint switchGroup, uint switchState, GameObject gameObject) =>
        Record("SetSwitch " + switchGroup + " " + switchState + " " + gameObject?.name, gameObject);

    public static AKRESULT SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float controlValue) =>
        Record("SetGameObjectOutputBusVolume " + emitter?.name + " " + listener?.name + " " + controlValue.ToString(System.Globalization.CultureInfo.InvariantCulture), emitter);

    public static uint PostEvent(string eventName, GameObject gameObject) => PostEvent(GetIDFromString(eventName), eventName, gameObject);

    internal static uint PostEvent(uint eventId, string name, GameObject gameObject)
    {
        Record("PostEvent " + name + " " + gameObject?.name, gameObject);
        return eventId == 0 || gameObject == null ? 0 : nextPlayingId++;
    }
}

public class AkAudioListener : MonoBehaviour { }

namespace AK.Wwise
{
    public abstract class BaseType
    {
        public string Name { get; set; }
        public virtual uint Id => AkUnitySoundEngine.GetIDFromString(Name);

        public bool IsValid() => Id != 0;
    }

    public class Event : BaseType
    {
        // Returns the playing id, or 0 when the event or the object is invalid.
        public uint Post(GameObject gameObject) => AkUnitySoundEngine.PostEvent(Id, Name, gameObject);
    }

    public class Switch : BaseType
    {
        public string GroupName { get; set; }
        public uint GroupId => AkUnitySoundEngine.GetIDFromString(GroupName);

        public void SetValue(GameObject gameObject)
        {
            if (IsValid()) AkUnitySoundEngine.SetSwitch(GroupId, Id, gameObject);
        }
    }
}
