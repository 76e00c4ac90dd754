/*
 * Makes two cloth transforms bob along their local up axis on a damped spring so they lag behind
 * body motion. For the local player, LateUpdate samples two fixed points on this transform, Tick
 * turns their change in velocity into spring kicks, and Simulate advances the spring in fixed
 * steps and draws an interpolated pose. For a remote avatar only Simulate runs, fed by kicks
 * passed to RemoteImpulse. Disabling zeroes the state, so the next Tick starts from a fresh
 * sample.
 */
using UnityEngine;

namespace BoobeesSuits;

/// <summary>
/// The high execution order runs this LateUpdate after default-order scripts, so the sampled points
/// reflect the frame's final pose.
/// </summary>
[DefaultExecutionOrder(1000)]
internal sealed class BodiceMotion : MonoBehaviour
{
	[SerializeField]
	private Transform left;

	[SerializeField]
	private Transform right;

	private const float MaximumOffset = 0.06f;

	private const float VisualMultiplier = 1.35f;

	private const float LobeScale = 0.68f;

	private static readonly Vector3 LeftPoint = new(-0.12f, 0.12f, 0.35f);

	private static readonly Vector3 RightPoint = new(0.12f, 0.12f, 0.35f);

	private Vector3 previousLeftPoint;

	private Vector3 previousRightPoint;

	private Vector3 previousLeftVelocity;

	private Vector3 previousRightVelocity;

	private Vector2 offset;

	private Vector2 previousOffset;

	private Vector2 speed;

	private PlayerAvatar avatar;

	private float remainder;

	private int samples;

	internal void Configure(Transform leftCloth, Transform rightCloth)
	{
		left = leftCloth;
		right = rightCloth;
	}

	private void OnDisable()
	{
		samples = 0;
		remainder = 0f;
		offset = previousOffset = speed = Vector2.zero;
		if (left != null)
		{
			left.localPosition = Vector3.zero;
		}
		if (right != null)
		{
			right.localPosition = Vector3.zero;
		}
	}

	/// <summary>
	/// The avatar counts as remote only when both it and the local avatar are known and differ;
	/// otherwise the local sampling path runs.
	/// </summary>
	private bool IsRemote
	{
		get
		{
			PlayerAvatar localAvatar = SemiFunc.PlayerAvatarLocal();
			if (avatar != null && localAvatar != null)
			{
				return avatar != localAvatar;
			}
			return false;
		}
	}

	private void Start()
	{
		avatar = GetComponentInParent<PlayerAvatarVisuals>()?.playerAvatar;
	}

	private void LateUpdate()
	{
		if (IsRemote)
		{
			Simulate(Time.deltaTime, Time.fixedDeltaTime);
		}
		else
		{
			Tick(transform.TransformPoint(LeftPoint), transform.TransformPoint(RightPoint), Time.deltaTime, Time.fixedDeltaTime);
		}
	}

	internal void RemoteImpulse(float leftKick, float rightKick)
	{
		if (IsRemote && isActiveAndEnabled)
		{
			speed += new Vector2(leftKick, rightKick);
		}
	}

	internal void Tick(Vector3 leftPoint, Vector3 rightPoint, float seconds, float step)
	{
		if (seconds <= 0f || step <= 0f)
		{
			return;
		}
		Vector3 leftMove = leftPoint - previousLeftPoint;
		Vector3 rightMove = rightPoint - previousRightPoint;
		previousLeftPoint = leftPoint;
		previousRightPoint = rightPoint;
		// Resets instead of kicking on the first sample, after frames over 0.12 s, or when either
		// point jumps more than 0.85 units (0.7225 is 0.85 squared), so teleports and hitches
		// don't fling the cloth.
		if (samples == 0 || seconds > 0.12f || Mathf.Max(leftMove.sqrMagnitude, rightMove.sqrMagnitude) > 0.7225f)
		{
			ResetSpring();
			samples = 1;
			return;
		}
		Vector3 leftVelocity = leftMove / seconds;
		Vector3 rightVelocity = rightMove / seconds;
		// A kick needs two consecutive velocities, so it only fires once an earlier frame has
		// already set samples to 2.
		if (samples == 2)
		{
			speed.x += MotionKick(transform.InverseTransformDirection(leftVelocity - previousLeftVelocity), -0.6f, seconds);
			speed.y += MotionKick(transform.InverseTransformDirection(rightVelocity - previousRightVelocity), 0.6f, seconds);
		}
		samples = 2;
		previousLeftVelocity = leftVelocity;
		previousRightVelocity = rightVelocity;
		Simulate(seconds, step);
	}

	private void Simulate(float seconds, float step)
	{
		if (seconds > 0f && step > 0f)
		{
			// Each frame adds at most 0.12 s. With step 0.02, a 0.05 s frame runs two steps,
			// leaves 0.01, and draws halfway between the last two offsets. The epsilon lets a
			// remainder a rounding error short of one step still run it.
			remainder += Mathf.Min(seconds, 0.12f);
			while (remainder + 1E-06f >= step)
			{
				remainder = Mathf.Max(0f, remainder - step);
				previousOffset = offset;
				Advance(ref offset.x, ref speed.x, step);
				Advance(ref offset.y, ref speed.y, step);
			}
			Draw(Vector2.Lerp(previousOffset, offset, remainder / step));
		}
	}

	private void ResetSpring()
	{
		remainder = 0f;
		offset = previousOffset = speed = Vector2.zero;
		Draw(Vector2.zero);
	}

	private void Draw(Vector2 pose)
	{
		// The pose is scaled by 0.68 × 1.35 ≈ 0.92, so the ±0.06 limit moves each cloth about
		// ±0.055 units.
		pose *= LobeScale * VisualMultiplier;
		left.localPosition = Vector3.up * pose.x;
		right.localPosition = Vector3.up * pose.y;
	}

	/// <summary>
	/// Velocity changes at or below the floor, or above 18, are ignored. At 60 fps the floor is 11
	/// × 0.0167 ≈ 0.18, so a change of (0, -1, 0) adds 1 × (1 − 0.18) × 0.45 ≈ 0.37 to speed. The
	/// side factor weights sideways motion with opposite signs for the two sides.
	/// </summary>
	private static float MotionKick(Vector3 change, float side, float elapsed)
	{
		float magnitude = change.magnitude;
		float noiseFloor = 11f * elapsed;
		if (magnitude <= noiseFloor || magnitude > 18f)
		{
			return 0f;
		}
		return (-change.y - 0.6f * change.z + side * change.x) * (1f - noiseFloor / magnitude) * 0.45f;
	}

	internal static void Advance(ref float displacement, ref float velocity, float step)
	{
		velocity = Mathf.Clamp(velocity, -2f, 2f);
		// Damped spring with stiffness 250 and damping 15; speed is clamped to ±2 before the step
		// and displacement to ±MaximumOffset after it.
		velocity -= (250f * displacement + 15f * velocity) * step;
		displacement = Mathf.Clamp(displacement + velocity * step, -MaximumOffset, MaximumOffset);
		// Snaps to rest once both values fall below tiny thresholds, so the spring settles instead
		// of drifting.
		if (Mathf.Abs(displacement) < 0.00018f && Mathf.Abs(velocity) < 0.003f)
		{
			displacement = velocity = 0f;
		}
	}
}
