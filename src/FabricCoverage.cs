/*
 * Hides the avatar's built-in body panel renderers that a worn piece covers, and on disable
 * restores only the ones it hid. Start collects renderers under the avatar's animation root whose
 * names match the slot, and both Start and OnEnable hide them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoobeesSuits;

internal sealed class FabricCoverage : MonoBehaviour
{
	[SerializeField]
	private SemiFunc.CosmeticType slot;

	private readonly List<Renderer> coveredPanels = new List<Renderer>(2);

	private readonly List<Renderer> hiddenPanels = new List<Renderer>(2);

	internal void Configure(SemiFunc.CosmeticType coveredSlot)
	{
		slot = coveredSlot;
	}

	private void Start()
	{
		PlayerAvatarVisuals visuals = GetComponentInParent<PlayerAvatarVisuals>();
		if (visuals != null && visuals.animBotRoot != null)
		{
			foreach (Renderer renderer in visuals.animBotRoot.GetComponentsInChildren<Renderer>(includeInactive: true))
			{
				if (Covers(renderer.name))
				{
					coveredPanels.Add(renderer);
				}
			}
			// OnEnable runs before Start, so the first enable finds an empty list and this call
			// does the initial hiding.
			HidePanels();
		}
	}

	private void OnEnable()
	{
		HidePanels();
	}

	private bool Covers(string name)
	{
		return slot switch
		{
			SemiFunc.CosmeticType.BODY_TOP => name == "mesh_body_top_sphere" || name == "mesh_body_top_flat",
			SemiFunc.CosmeticType.HAT_BOTTOM => name == "mesh_head_bot_sphere" || name == "mesh_head_bot_flat",
			SemiFunc.CosmeticType.BODY_BOT => name == "mesh_body_bot",
			_ => false,
		};
	}

	private void HidePanels()
	{
		foreach (Renderer coveredPanel in coveredPanels)
		{
			// Panels already forced off are left alone and not recorded, so disabling never
			// reveals a panel that something else hid.
			if (coveredPanel != null && !coveredPanel.forceRenderingOff)
			{
				coveredPanel.forceRenderingOff = true;
				hiddenPanels.Add(coveredPanel);
			}
		}
	}

	private void OnDisable()
	{
		foreach (Renderer hiddenPanel in hiddenPanels)
		{
			if (hiddenPanel != null)
			{
				hiddenPanel.forceRenderingOff = false;
			}
		}
		hiddenPanels.Clear();
	}
}
