// The example host: does the loader's and the game's part on the stand-ins, then applies the commands
// read from standard input, one a line, to a local and a remote player.
using System;
using System.Collections.Generic;
using System.Linq;
using BoobeesSuits;
using HarmonyLib;
using UnityEngine;

// Sets up the plug-in's object and runs a frame before MetaManager exists. It then spawns two
// avatars and runs each input line as a command against both of them, followed by engine frames so
// their scripts react. The `worn` map records, per avatar, the instance made for each cosmetic
// name; wear, remove and show all work from it. When input ends, the manager is destroyed and the
// Harmony patch owners still registered are counted.
GameObject manager = new("BepInEx_Manager");
manager.AddComponent<BoobeesSuitsPlugin>();
EngineLoop.Frame();
new GameObject("MetaManager").AddComponent<MetaManager>();
EngineLoop.Frame();
PlayerAvatarVisuals[] players = { PlayerAvatar.Spawn("Local player", local: true), PlayerAvatar.Spawn("Remote player", local: false) };
// Both avatars always get the same keys, because every wear and remove loops over both players.
Dictionary<PlayerAvatarVisuals, Dictionary<string, GameObject>> worn = players.ToDictionary(p => p, p => new Dictionary<string, GameObject>());
EngineLoop.Frame();

for (string line; (line = Console.ReadLine()) != null;)
{
	// Only the first space splits the line, so "wear Boo-Bee Mantle" gives the command "wear" and
	// the argument "Boo-Bee Mantle", spaces kept.
	string[] words = line.Trim().Split(' ', 2);
	string argument = words.Length > 1 ? words[1].Trim() : "";
	// Every command that reaches the end of the switch is followed by 5 frames, unless a wait sets
	// another count.
	int frames = 5;
	switch (words[0])
	{
		case "":
			continue;
		// The guard matches only a known asset name; any other name falls through to the "wear" or
		// "remove" case below.
		case "wear" when MetaManager.instance.cosmeticAssets.Find(a => a.assetName == argument) is CosmeticAsset asset:
			foreach (PlayerAvatarVisuals player in players)
			{
				// Wearing a name again destroys the earlier instance first, so each name has at
				// most one instance per avatar.
				if (worn[player].TryGetValue(argument, out GameObject old)) UnityEngine.Object.Destroy(old);
				worn[player][argument] = player.playerCosmetics.InstantiateCosmetic(asset);
			}
			break;
		// Checking only the first avatar is enough because both maps change together.
		case "remove" when worn[players[0]].ContainsKey(argument):
			foreach (PlayerAvatarVisuals player in players)
			{
				UnityEngine.Object.Destroy(worn[player][argument]);
				worn[player].Remove(argument);
			}
			break;
		// Reached only when a guard above failed, and continue skips the frames.
		case "wear" or "remove":
			Console.WriteLine($"Unknown or unworn cosmetic: {argument}");
			continue;
		case "crouch":
			// The pose is set before the spring event fires, so handlers see the new pose.
			Each(c =>
			{
				c.playerAvatarVisuals.currentPose = PlayerAvatarVisuals.Pose.Crouch;
				c.CosmeticSpringStandToCrouch();
			});
			break;
		case "stand":
			Each(c =>
			{
				c.playerAvatarVisuals.currentPose = PlayerAvatarVisuals.Pose.Stand;
				c.CosmeticSpringCrouchToStand();
			});
			break;
		case "jump":
			Each(c => c.CosmeticSpringJump());
			break;
		case "land":
			Each(c => c.CosmeticSpringLand());
			break;
		case "step" when argument == "left":
			Each(c => c.CosmeticSpringFootLeftDown());
			break;
		case "step" when argument == "right":
			Each(c => c.CosmeticSpringFootRightDown());
			break;
		// Any word that is not an invariant-culture float becomes NaN, which rejects the command,
		// as does a count other than three; "move 0 0 1" moves each avatar 0.1 per frame for ten
		// frames, then the usual 5 frames run.
		case "move" when argument.Split(' ').Select(w => float.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray() is { Length: 3 } d && !d.Any(float.IsNaN):
			// Over ten frames, so the local bodice samples the motion.
			for (int i = 0; i < 10; i++)
			{
				foreach (PlayerAvatarVisuals player in players) player.playerAvatar.transform.position += new Vector3(d[0], d[1], d[2]) / 10f;
				EngineLoop.Frame();
			}
			break;
		// "wait 0" runs no frames; a negative or non-numeric count is reported as unknown.
		case "wait" when int.TryParse(argument, out int count) && count >= 0:
			frames = count;
			break;
		// Show only prints, so continue skips the frames.
		case "show":
			foreach (PlayerAvatarVisuals player in players) Show(player);
			continue;
		default:
			Console.WriteLine($"Unknown command: {line}");
			continue;
	}
	for (int i = 0; i < frames; i++) EngineLoop.Frame();
}
// Clean unload: the plug-in removes its Harmony patches when destroyed.
UnityEngine.Object.Destroy(manager);
// Sums the owners over every patched method, so 0 means nothing is left patched by any owner.
Console.WriteLine($"Unloaded; Harmony patches left: {Harmony.GetAllPatchedMethods().Sum(m => Harmony.GetPatchInfo(m).Owners.Count)}");

void Each(Action<PlayerCosmetics> springEvent)
{
	foreach (PlayerAvatarVisuals player in players) springEvent(player.playerCosmetics);
}

void Show(PlayerAvatarVisuals player)
{
	// The seams' anchors: the collar edge follows BODY_TOP, the hem edge HIPS.
	string Anchor(string type) => $"{type} at {player.playerCosmetics.cosmeticParents.Find(p => p.cosmeticType.ToString() == type).parent.position}";
	Console.WriteLine($"{player.playerAvatar.name} ({Anchor("BODY_TOP")}, {Anchor("HIPS")}):");
	foreach (KeyValuePair<string, GameObject> piece in worn[player])
	{
		// These lookups omit includeInactive, so meshes on inactive children are not listed.
		IEnumerable<string> meshes = piece.Value.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh.name)
			.Concat(piece.Value.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.sharedMesh.name));
		Console.WriteLine($"  {piece.Key} on {piece.Value.transform.parent.name} at {piece.Value.transform.parent.position}: {string.Join(", ", meshes)}");
		foreach (Transform bone in piece.Value.GetComponentsInChildren<Transform>().Where(t => t.name is "Left Cloth Spring" or "Right Cloth Spring" or "Cloth overlap"))
			Console.WriteLine($"    {bone.name}: local {bone.localPosition}, world {bone.position}");
	}
	// Inactive objects are searched too, so a hidden panel is listed even if its object is
	// inactive; only forceRenderingOff marks it as hidden.
	Renderer[] hidden = player.animBotRoot.GetComponentsInChildren<Renderer>(includeInactive: true).Where(r => r.forceRenderingOff).ToArray();
	Console.WriteLine("  hidden panels: " + (hidden.Length == 0 ? "none" : string.Join(", ", hidden.Select(r => r.name))));
}
