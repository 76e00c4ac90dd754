/*
 * Each frame, pins an edge bone at a fixed height above the avatar's body-top cosmetic parent
 * (collar) or hips parent, so the seam follows that slot.
 */
using UnityEngine;

namespace BoobeesSuits;

internal sealed class ClothSeam : MonoBehaviour
{
	[SerializeField]
	private Transform edge;

	[SerializeField]
	private bool collar;

	private PlayerAvatarVisuals avatar;

	private Transform anchor;

	internal void Configure(Transform edgeBone, bool lowerHood)
	{
		edge = edgeBone;
		collar = lowerHood;
	}

	private void Start()
	{
		avatar = GetComponentInParent<PlayerAvatarVisuals>();
		SemiFunc.CosmeticType type = collar ? SemiFunc.CosmeticType.BODY_TOP : SemiFunc.CosmeticType.HIPS;
		anchor = avatar?.playerCosmetics?.cosmeticParents.Find((PlayerCosmetics.CosmeticParent p) => p.cosmeticType == type)?.parent;
	}

	private void LateUpdate()
	{
		if (avatar != null && anchor != null)
		{
			PlayerAvatarVisuals.Pose currentPose = avatar.currentPose;
			// Pose values 1 and 2 count as crouching; the unsigned cast makes 0 wrap to a large
			// value and fail the test.
			bool crouching = (uint)(currentPose - 1) <= 1u;
			// The collar follows in every pose, slightly higher when crouching. The hip edge
			// follows only while standing with its anchor active, and otherwise returns to its
			// local origin.
			if (collar || (!crouching && anchor.gameObject.activeInHierarchy))
			{
				float y = collar ? (crouching ? 0.3624f : 0.3588f) : 0.2908f;
				edge.SetPositionAndRotation(anchor.TransformPoint(Vector3.up * y), anchor.rotation);
			}
			else
			{
				edge.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
			}
		}
	}
}
