using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The stand-in engine and the registries are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoobeesSuits.Tests;

/// <summary>
/// Loads the plug-in once, as BepInEx does, and brings up the game's MetaManager with one piece
/// already unlocked; the plug-in's log is kept.
/// </summary>
internal static class Host
{
	internal static readonly string Log;

	static Host() => Log = Capture(() =>
	{
		new GameObject("BepInEx_Manager").AddComponent<BoobeesSuitsPlugin>();
		EngineLoop.Frame();
		new GameObject("MetaManager").AddComponent<MetaManager>();
		Unlocks.Add(0);
		EngineLoop.Frame();
	});

	internal static List<int> Unlocks => (List<int>)typeof(MetaManager).GetField("cosmeticUnlocks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(MetaManager.instance);

	internal static string Capture(Action action)
	{
		TextWriter console = Console.Out;
		StringWriter log = new();
		Console.SetOut(log);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}
		return log.ToString();
	}

	internal static GameObject Wear(PlayerAvatarVisuals player, string assetName)
		=> player.playerCosmetics.InstantiateCosmetic(MetaManager.instance.cosmeticAssets.Find(a => a.assetName == assetName));

	internal static void Frames(int count)
	{
		for (int i = 0; i < count; i++) EngineLoop.Frame();
	}

	internal static Transform Part(GameObject root, string name) => root.GetComponentsInChildren<Transform>(includeInactive: true).First(t => t.name == name);
}
