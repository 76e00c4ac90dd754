/*
 * Each frame, swaps a renderer's mesh, and optionally its material, between standing and crouching
 * versions based on the parent avatar's pose.
 */
using UnityEngine;

namespace BoobeesSuits;

internal sealed class OutfitPose : MonoBehaviour
{
	[SerializeField]
	private Mesh stand;

	[SerializeField]
	private Mesh crouch;

	[SerializeField]
	private Material standMaterial;

	[SerializeField]
	private Material crouchMaterial;

	private MeshFilter filter;

	private SkinnedMeshRenderer skinned;

	private MeshRenderer meshRenderer;

	private PlayerAvatarVisuals avatar;

	internal void Configure(Mesh standing, Mesh crouching, Material standingMaterial = null, Material crouchingMaterial = null)
	{
		stand = standing;
		crouch = crouching;
		standMaterial = standingMaterial;
		crouchMaterial = crouchingMaterial;
	}

	private void Start()
	{
		avatar = GetComponentInParent<PlayerAvatarVisuals>();
		filter = GetComponent<MeshFilter>();
		skinned = GetComponent<SkinnedMeshRenderer>();
		// The mesh renderer is cached only when a standing material was given, so without
		// materials only the meshes swap.
		if (standMaterial != null)
		{
			meshRenderer = GetComponent<MeshRenderer>();
		}
	}

	private void LateUpdate()
	{
		if (avatar != null)
		{
			PlayerAvatarVisuals.Pose currentPose = avatar.currentPose;
			// Pose values 1 and 2 count as crouching; the unsigned cast makes 0 wrap and fail the
			// test.
			bool crouching = (uint)(currentPose - 1) <= 1u;
			Mesh mesh = crouching ? crouch : stand;
			// Each assignment happens only on a change, and both the filter and the skinned
			// renderer are handled because either may be present.
			if (filter != null && filter.sharedMesh != mesh)
			{
				filter.sharedMesh = mesh;
			}
			if (skinned != null && skinned.sharedMesh != mesh)
			{
				skinned.sharedMesh = mesh;
			}
			if (meshRenderer != null)
			{
				Material material = crouching ? crouchMaterial : standMaterial;
				if (meshRenderer.sharedMaterial != material)
				{
					meshRenderer.sharedMaterial = material;
				}
			}
		}
	}
}
