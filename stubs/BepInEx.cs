// Stand-in for the BepInEx loader, not BepInEx itself: the plug-in attributes and BaseUnityPlugin
// with its Logger. Loading a plug-in is adding its type to a live GameObject, as the loader does.
using System;
using System.Reflection;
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
		}

		public string GUID { get; }

		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInDependency : Attribute
	{
		public BepInDependency(string DependencyGUID, string MinimumVersion) { }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);

		protected Logging.ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource
	{
		private readonly string source;

		public ManualLogSource(string source) => this.source = source;

		public void LogInfo(object data) => Log("Info", data);

		public void LogWarning(object data) => Log("Warning", data);

		public void LogError(object data) => Log("Error", data);

		private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
	}
}
