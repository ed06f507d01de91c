// Stand-in for the BepInEx loader: plug-in attributes, the plug-in base class, the table of loaded plug-ins and
// the loader's folders. The host creates each plug-in with GameObject.AddComponent, then calls its Awake/Update/OnDestroy.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    // Dossiers du chargeur ; l'hôte pose la racine (<profil>/BepInEx).
    public static class Paths
    {
        public static string BepInExRootPath = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
        public static string PluginPath { get { return Path.Combine(BepInExRootPath, "plugins"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // Le plug-in se présente d'après son attribut et s'inscrit dans la table du chargeur.
        protected BaseUnityPlugin()
        {
            var m = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = m, Location = GetType().Assembly.Location, Instance = this };
            Chainloader.PluginInfos[m.GUID] = Info;
            Logger = Logging.Logger.CreateLogSource(m.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, m.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
    }

    // Journal d'une source : une ligne par message sur la sortie standard, comme la console du chargeur.
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) { Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}
