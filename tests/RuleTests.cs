/*
 * Checks the readers, weights and spring directly, without an avatar or frames. Read builds an
 * in-memory mesh pack for SuitModels.ReadMesh, so each case can feed exact vertices and indices.
 * The spring tests drive BodiceMotion.Advance and Tick with fixed time steps, so every expected
 * offset follows from the numbers given.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace BoobeesSuits.Tests;

/// <summary>The rules the jobs rest on: pack reading, bone weights and the bodice spring.</summary>
public class RuleTests
{
	/// <summary>
	/// The pack holds the vertex count, then the index count, then eight floats per vertex (the
	/// position followed by 0, 0, 1, 0, 0), then each index as a ushort.
	/// </summary>
	private static Mesh Read(string name, bool crouch, int[] indices, params Vector3[] vertices)
	{
		MemoryStream stream = new();
		BinaryWriter writer = new(stream);
		writer.Write(vertices.Length);
		writer.Write(indices.Length);
		foreach (Vector3 v in vertices)
		{
			foreach (float f in new[] { v.x, v.y, v.z, 0f, 0f, 1f, 0f, 0f }) writer.Write(f);
		}
		foreach (int i in indices) writer.Write((ushort)i);
		stream.Position = 0;
		return SuitModels.ReadMesh(new BinaryReader(stream), name, false, crouch);
	}

	[Fact]
	public void ReadersRefuseBadPacksMeshesAndMissingAssets()
	{
		Shader shader = Shader.Find("Standard");
		Assert.Throws<InvalidDataException>(() => new CostumeModels(shader, "Sneaker", 9));
		Assert.Throws<InvalidDataException>(() => new CostumeModels(shader, "Outfit", 10));
		Assert.Contains("Missing outfit asset", Assert.Throws<InvalidDataException>(() => SuitModels.Resource("Missing.png")).Message);
		Vector3[] triangle = { Vector3.zero, Vector3.up, new(1f, 0f, 0f) };
		// These are refused: index 2 with only two vertices, four indices that make no whole
		// triangle, and index 3 with three vertices.
		Assert.Throws<InvalidDataException>(() => Read("Hood", false, new[] { 0, 1, 2 }, Vector3.zero, Vector3.up));
		Assert.Throws<InvalidDataException>(() => Read("Hood", false, new[] { 0, 1, 2, 0 }, triangle));
		Assert.Throws<InvalidDataException>(() => Read("Hood", false, new[] { 0, 1, 3 }, triangle));
	}

	[Fact]
	public void BodiceAndSeamWeightsPutTheLargestFirstAndKeepRigidBands()
	{
		BoneWeight[] bodice = Read("Bodice", false, new[] { 0, 1, 2 },
			new(-0.116f, 0f, 0.361f), new(-0.116f, 0.62f, 0.361f), new(0f, 1f, 0.361f), new(0.05f, 0.62f, 0.361f)).boneWeights;
		// At heights 0, 0.62 and 1, vertices bind fully to a single bone; the fourth vertex is
		// shared over bones 2, 0 and 1, with the weights strictly falling.
		Assert.Equal((0, 1f), (bodice[0].boneIndex0, bodice[0].weight0));
		Assert.Equal((1, 1f), (bodice[1].boneIndex0, bodice[1].weight0));
		Assert.Equal((0, 1f), (bodice[2].boneIndex0, bodice[2].weight0));
		Assert.Equal((2, 0, 1), (bodice[3].boneIndex0, bodice[3].boneIndex1, bodice[3].boneIndex2));
		Assert.True(bodice[3].weight0 > bodice[3].weight1 && bodice[3].weight1 > bodice[3].weight2);
		Vector3[] heights = { new(0f, -0.3f, 0f), new(0f, 0f, 0f), new(0f, -0.15f, 0f) };
		BoneWeight[] collar = Read("Hood Lower", false, new[] { 0, 1, 2 }, heights).boneWeights;
		// The collar's lowest vertex (-0.3) is fully on bone 1 and its top (0) fully on bone 0;
		// the midpoint (-0.15) puts bone 1 first.
		Assert.Equal((1, 1f, 0), (collar[0].boneIndex0, collar[0].weight0, collar[0].boneIndex1));
		Assert.Equal((0, 1f, 1), (collar[1].boneIndex0, collar[1].weight0, collar[1].boneIndex1));
		Assert.Equal(1, collar[2].boneIndex0);
		// With crouch set, every hem vertex goes fully to bone 0.
		Assert.All(Read("Hem", true, new[] { 0, 1, 2 }, heights).boneWeights, w => Assert.Equal((0, 1f), (w.boneIndex0, w.weight0)));
	}

	[Fact]
	public void SpringClampsItsSpeedAndOffsetAndSnapsToRest()
	{
		float offset = 0f, speed = 100f;
		// Speed 100 is clamped to 1.4, so the offset becomes 1.4 × 0.02 = 0.028.
		BodiceMotion.Advance(ref offset, ref speed, 0.02f);
		Assert.Equal(0.028, offset, 5);
		Assert.Equal(1.4, speed, 5);
		offset = 0.06f;
		speed = 2f;
		// An offset of 0.06 with speed 2 stays at 0.06, its ceiling.
		BodiceMotion.Advance(ref offset, ref speed, 0.02f);
		Assert.Equal(0.06f, offset);
		offset = 0.0001f;
		speed = 0.001f;
		// Both values are this small, so they snap to exactly zero.
		BodiceMotion.Advance(ref offset, ref speed, 0.02f);
		Assert.Equal((0f, 0f), (offset, speed));
	}

	[Fact]
	public void TickIgnoresNoiseKicksOnChangesAndResetsOnFirstSampleHitchOrJump()
	{
		GameObject piece = new("Tick");
		// The object is inactive and Tick is called directly, so no engine message or frame moves
		// the spring.
		piece.SetActive(false);
		BodiceMotion motion = piece.AddComponent<BodiceMotion>();
		Transform left = new GameObject("Left").transform;
		motion.Configure(left, new GameObject("Right").transform);
		void Tick(float y, float seconds = 0.02f) => motion.Tick(new(0f, y, 0f), new(0.24f, y, 0f), seconds, 0.02f);
		Tick(0.5f);
		Tick(0.5f);
		// 0.1 m/s is under the noise floor of 11 × 0.02 s.
		Tick(0.498f);
		Assert.Equal(0f, left.localPosition.y);
		// The drawn offset trails by one step, so each kick is checked a steady step later.
		Tick(0.4f);
		Tick(0.302f);
		Assert.True(left.localPosition.y > 0f);
		// A 0.2 s step counts as a hitch and resets the spring to rest.
		Tick(0.302f, 0.2f);
		Assert.Equal(0f, left.localPosition.y);
		Tick(0.2f);
		Tick(0f);
		Tick(-0.2f);
		Assert.True(left.localPosition.y > 0f);
		// A sudden rise of 1.2 counts as a jump and also resets it.
		Tick(1f);
		Assert.Equal(0f, left.localPosition.y);
	}
}
