/*
 * Checks the plug-in end to end: registration and unlocking through the shared Host log and unlock
 * list, then per-test avatars that wear pieces and run frames. Each test spawns its own avatar
 * under its own name, so tests do not share worn pieces. The last test tears down the shared
 * Harmony patches and puts them back, because the other tests run against the patched methods.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BoobeesSuits.Tests;

/// <summary>One test a job, through the plug-in as the loader and the game join it.</summary>
public class JobTests
{
	[Fact]
	public void RegistersTheTwentySevenPieces()
	{
		// One "Queued" line is expected per piece, 27 in all, each naming its slot.
		Assert.Equal(27, Regex.Matches(Host.Log, @"Queued .+ for the \w+ slot\.").Count);
		Assert.Contains("Queued Boo-Bee Mantle for the BODY_BOT slot.", Host.Log);
		Assert.Equal(27, MetaManager.instance.cosmeticAssets.Count);
		GameObject hat = MetaManager.instance.cosmeticAssets.Find(a => a.assetName == "New Year Bee Hat and Lights").prefab;
		Assert.Equal("Crown Anchor", hat.GetComponent<CosmeticPlayerCrown>().targetMain.name);
		Cosmetic mantle = MetaManager.instance.cosmeticAssets.Find(a => a.assetName == "Boo-Bee Mantle").prefab.GetComponent<Cosmetic>();
		Assert.Equal(new[] { "Geometry", "Flat Geometry" }, mantle.meshParents.Select(t => t.name));
		// The mantle's second mesh parent starts inactive, so only "Geometry" shows at first.
		Assert.False(mantle.meshParents[1].gameObject.activeSelf);
	}

	[Fact]
	public void UnlocksEachPieceOnceCountingOnlyNewOnes()
	{
		// 27 pieces with 26 newly unlocked means one was already unlocked; the unlock list still
		// holds each index 0 to 26 exactly once.
		Assert.Contains("Boobees Suits available in Customize (27 pieces, 26 newly unlocked).", Host.Log);
		Assert.Equal(Enumerable.Range(0, 27), Host.Unlocks.OrderBy(i => i));
	}

	[Fact]
	public void WingsMountOnTheUpperBody()
	{
		PlayerAvatarVisuals player = PlayerAvatar.Spawn("Mount", local: true);
		Assert.Equal("Head_Torso", Host.Wear(player, "Sneaker Bee Wings").transform.parent.name);
		Assert.Equal("BODY_TOP", Host.Wear(player, "Sneaker Bee Sweater").transform.parent.name);
	}

	[Fact]
	public void CrouchingSwapsMeshesAndCostumeMaterials()
	{
		PlayerAvatarVisuals player = PlayerAvatar.Spawn("Crouch", local: true);
		GameObject bodice = Host.Wear(player, "Boo-Bee Bodice"), wings = Host.Wear(player, "Sneaker Bee Wings");
		// Crawl, not Crouch, is set, and the crouch meshes and the crouch wing texture are still
		// expected.
		player.currentPose = PlayerAvatarVisuals.Pose.Crawl;
		Host.Frames(2);
		Assert.Equal("Bodice · Crouch", bodice.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.name);
		Assert.Equal("Sneaker wings · Crouch", wings.GetComponentInChildren<MeshFilter>().sharedMesh.name);
		Assert.Equal("Sneaker-wings-crouch.png", wings.GetComponentInChildren<MeshRenderer>().sharedMaterial.name);
		player.currentPose = PlayerAvatarVisuals.Pose.Stand;
		Host.Frames(1);
		Assert.Equal("Bodice · Stand", bodice.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.name);
		Assert.Equal("Sneaker-wings.png", wings.GetComponentInChildren<MeshRenderer>().sharedMaterial.name);
	}

	[Fact]
	public void LocalBodiceSwingsWhenThePlayerSetsOff()
	{
		PlayerAvatarVisuals player = PlayerAvatar.Spawn("Local", local: true);
		GameObject bodice = Host.Wear(player, "Boo-Bee Bodice");
		// Three still frames leave the spring at rest (0); five 0.1 steps along z then have to
		// move it.
		Host.Frames(3);
		Assert.Equal(0f, Host.Part(bodice, "Left Cloth Spring").localPosition.y);
		for (int i = 0; i < 5; i++)
		{
			player.playerAvatar.transform.position += new Vector3(0f, 0f, 0.1f);
			Host.Frames(1);
		}
		Assert.NotEqual(0f, Host.Part(bodice, "Left Cloth Spring").localPosition.y);
	}

	[Fact]
	public void SpringEventsKickOnlyARemoteBodice()
	{
		PlayerAvatarVisuals local = PlayerAvatar.Spawn("Here", local: true), remote = PlayerAvatar.Spawn("There", local: false);
		GameObject localBodice = Host.Wear(local, "Boo-Bee Bodice"), remoteBodice = Host.Wear(remote, "Boo-Bee Bodice");
		Host.Frames(2);
		// The same jump is fired on both; only the remote bodice's right spring drops below zero,
		// while the local one stays at rest.
		local.playerCosmetics.CosmeticSpringJump();
		remote.playerCosmetics.CosmeticSpringJump();
		Host.Frames(5);
		Assert.Equal(0f, Host.Part(localBodice, "Right Cloth Spring").localPosition.y);
		Assert.True(Host.Part(remoteBodice, "Right Cloth Spring").localPosition.y < 0f);
	}

	[Fact]
	public void CoverageHidesPanelsAndShowsOnlyThoseItHid()
	{
		PlayerAvatarVisuals player = PlayerAvatar.Spawn("Coverage", local: true);
		Renderer sphere = Host.Part(player.animBotRoot, "mesh_body_top_sphere").GetComponent<Renderer>();
		Renderer flat = Host.Part(player.animBotRoot, "mesh_body_top_flat").GetComponent<Renderer>();
		// The flat panel is hidden before any piece is worn, so destroying the bodice must restore
		// the sphere it hid but leave the flat panel hidden.
		flat.forceRenderingOff = true;
		GameObject bodice = Host.Wear(player, "Boo-Bee Bodice");
		Host.Wear(player, "New Year Bee Scarf");
		Host.Frames(1);
		Assert.True(sphere.forceRenderingOff);
		// The scarf leaves the lower head sphere visible.
		Assert.False(Host.Part(player.animBotRoot, "mesh_head_bot_sphere").GetComponent<Renderer>().forceRenderingOff);
		Object.Destroy(bodice);
		Assert.False(sphere.forceRenderingOff);
		Assert.True(flat.forceRenderingOff);
	}

	[Fact]
	public void SeamsFollowTheirParentsAndTheHemRestsWhenCrouching()
	{
		PlayerAvatarVisuals player = PlayerAvatar.Spawn("Seams", local: true);
		Transform collar = Host.Part(Host.Wear(player, "Boo-Bee Hood Lower"), "Cloth overlap");
		Transform hem = Host.Part(Host.Wear(player, "Boo-Bee Mantle"), "Cloth overlap");
		Transform bodyTop = Host.Part(player.animBotRoot, "BODY_TOP"), hips = Host.Part(player.animBotRoot, "HIPS");
		Host.Frames(2);
		// Standing, the collar edge sits 0.3588 above BODY_TOP and the hem 0.2908 above HIPS, to
		// four decimals; crouching moves the collar to 0.3624 and returns the hem to its local
		// zero.
		Assert.Equal(bodyTop.position.y + 0.3588f, collar.position.y, 4);
		Assert.Equal(hips.position.y + 0.2908f, hem.position.y, 4);
		player.currentPose = PlayerAvatarVisuals.Pose.Crouch;
		Host.Frames(1);
		Assert.Equal(bodyTop.position.y + 0.3624f, collar.position.y, 4);
		Assert.Equal(Vector3.zero, hem.localPosition);
	}

	[Fact]
	public void ASecondLoadIsRefusedAndUnloadingRemovesThePatches()
	{
		MethodBase instantiate = AccessTools.Method(typeof(PlayerCosmetics), nameof(PlayerCosmetics.InstantiateCosmetic));
		GameObject loader = new("Second loader");
		// The second loader is expected to fail on all 27 pieces while the patches stay registered
		// under the shared id.
		string log = Host.Capture(() => loader.AddComponent<BoobeesSuitsPlugin>());
		Assert.Equal(27, Regex.Matches(log, "Failed to register").Count);
		Assert.Contains("BooBees.BoobeesSuits", Harmony.GetPatchInfo(instantiate).Owners);
		// Destroying the second loader removes every patch under that id, including the first
		// loader's.
		Object.Destroy(loader);
		Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
		// Both loads patch under one id, so the first load's patches are put back for the other tests.
		new Harmony("BooBees.BoobeesSuits").PatchAll(typeof(BoobeesSuitsPlugin).Assembly);
	}
}
