// Stand-in for BepInEx 5's plugin side: BepInPlugin, BaseUnityPlugin and Paths. A small working
// replacement written from NeonHUD's calls, not BepInEx itself.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>A plugin's base: its Logger and Config are ready before Awake runs.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        private static string _root;

        /// <summary>The BepInEx folder in the game's folder (the working directory) unless the host sets it.</summary>
        public static string BepInExRootPath
        {
            get { return _root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); }
            set { _root = value; }
        }

        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level:Source] message" to standard output and to BepInEx/LogOutput.log.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}
