// Stand-in for BepInEx (the plugin loader): the plugin attribute, BaseUnityPlugin and its console log source.
// Only the members that the plugin and example/ call.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // 로그 소스는 플러그인의 BepInPlugin 이름을 달고, Location 은 플러그인 어셈블리 파일 경로다
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }
        protected Logging.ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _sourceName;
        public ManualLogSource(string sourceName) { _sourceName = sourceName; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        void Write(string level, object data) { Console.WriteLine($"[{level,-7}:{_sourceName,10}] {data}"); }
    }
}
