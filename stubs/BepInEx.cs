/*
 * Stand-in for the BepInEx mod loader's types that the plug-in uses: the plug-in attribute and base
 * class, the config folder and the log source. The loader itself is the host in Host/.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks the class that the loader adds to its manager object.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The folder that plug-ins keep their .cfg files in; the loader sets it.</summary>
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message to the console as a line naming its level and source.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }

        public void LogWarning(object data) { Write("Warning", data); }

        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
