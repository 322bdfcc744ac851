// Stand-ins for the mod loader (BepInEx: plug-in base, settings file, log), for the mod loader's
// Harmony (HarmonyX's PatchAll(Type), handed on to Lib.Harmony), for Photon PUN (here the game runs
// singleplayer, so nothing goes over a network) and for REPOLib's registries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Applies the patches that one class declares.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}

namespace BepInEx
{
    public static class Paths
    {
        // Where the settings files lie; the host sets it.
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped in this stub, whereas BepInEx's chainloader reads them to
        /// load the named plug-in first and to skip this one when a hard dependency is absent.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub takes any pair, unlike BepInEx, which throws an ArgumentException unless the
        /// minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => "From " + ConfigFile.Text(MinValue) + " to " + ConfigFile.Text(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        // Kept inside the acceptable range, as the loader keeps it.
        public T Value
        {
            get => value;
            // Setting a value here neither saves the file nor raises an event, whereas BepInEx
            // fires SettingChanged and, with SaveOnConfigSet on by default, writes the file again.
            set => this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // The settings file: [Section] lines, then "Key = value" lines, '#' comments.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new();
        readonly List<ConfigEntryBase> entries = new();

        /// <summary>
        /// saveOnInit is ignored: here a missing file is first written by a Bind, while BepInEx
        /// saves it at once.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// A second Bind of one section and key adds another entry here, where BepInEx returns the
        /// entry already bound. An enum setting read from the file always keeps its default here,
        /// as Convert.ChangeType cannot make an enum from text, unlike BepInEx, which parses it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            e.Value = defaultValue;
            entries.Add(e);
            if (!read.TryGetValue((section, key), out var text)) Save();
            else
                try { e.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { Console.WriteLine($"[Warning:    Config] {key} = {text} is not a {typeof(T).Name}; {Text(defaultValue)} is used"); }
            return e;
        }

        internal static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        // Every bound setting with its description and default, and every other line read, kept.
        void Save()
        {
            var sections = entries.Select(e => e.Section).Concat(read.Keys.Select(k => k.Item1)).Distinct();
            var lines = new List<string>();
            foreach (var s in sections)
            {
                lines.Add("[" + s + "]");
                lines.Add("");
                foreach (var e in entries.Where(e => e.Section == s))
                {
                    lines.Add("## " + e.Description?.Description);
                    lines.Add("# Setting type: " + e.BoxedValue.GetType().Name);
                    lines.Add("# Default value: " + Text(e.DefaultValue));
                    if (e.Description?.AcceptableValues != null) lines.Add("# Acceptable value range: " + e.Description.AcceptableValues.Describe());
                    lines.Add(e.Key + " = " + Text(e.BoxedValue));
                    lines.Add("");
                }
                foreach (var r in read.Where(r => r.Key.Item1 == s && !entries.Any(e => e.Section == s && e.Key == r.Key.Item2)))
                    lines.Add(r.Key.Item2 + " = " + r.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName;
        public bool IsMasterClient;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)] public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Photon.Realtime.Player Sender;
    }

    public class PhotonView : MonoBehaviour
    {
        static int nextId = 1;
        public int ViewID;

        void Awake() { if (ViewID == 0) ViewID = nextId++; }

        // With no network, a call reaches this object's own [PunRPC] methods.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // The target is ignored and only this object's methods run, at once. Where PUN refuses
            // a call whose arguments do not match, here missing ones take default values, so a
            // trailing PhotonMessageInfo gets a null Sender.
            foreach (var b in GetComponents<MonoBehaviour>())
            {
                var m = b.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null || !m.IsDefined(typeof(PunRPC))) continue;
                var args = m.GetParameters().Select((p, i) => i < parameters.Length ? parameters[i]
                           : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                m.Invoke(b, args);
            }
        }
    }
}

namespace REPOLib.Modules
{
    public class PrefabRef
    {
        public string PrefabId;
        public GameObject Prefab;
    }

    public static class NetworkPrefabs
    {
        static readonly Dictionary<string, PrefabRef> registered = new();

        // One prefab an id; a second under the same id is refused.
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (!prefab || registered.ContainsKey(prefabId)) return null;
            return registered[prefabId] = new PrefabRef { PrefabId = prefabId, Prefab = prefab };
        }

        // The host alone spawns; everyone gets an active copy at that pose.
        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (prefabRef == null || !prefabRef.Prefab || !SemiFunc.IsMasterClientOrSingleplayer()) return null;
            var go = UnityEngine.Object.Instantiate(prefabRef.Prefab, position, rotation);
            go.SetActive(true);
            return go;
        }
    }

    public static class Valuables
    {
        // The valuables the game may put into its levels.
        public static readonly List<PrefabRef> Registered = new();

        public static PrefabRef RegisterValuable(GameObject prefab)
        {
            var r = NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + prefab.name, prefab);
            if (r != null) Registered.Add(r);
            return r;
        }
    }

    public static class Commands
    {
        public static void RegisterCommand(DebugCommandHandler.ChatCommand command) => DebugCommandHandler.instance.Register(command);
    }
}
