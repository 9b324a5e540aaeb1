using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace ForgeOfPotentialRepair
{
	// The Forge's own refinement, patched: bad luck protection at its break, the refinement cap
	// before it runs, and the glow it adds to refined equipment.
	internal static class ForgeRefinement
	{
		private const string BreaksKey = "ForgeOfPotentialRepair.Breaks.";

		internal static void ApplyPatches(Harmony harmony)
		{
			harmony.Patch(
				AccessTools.Method(typeof(Upgrader), nameof(Upgrader.Upgrade)),
				prefix: new HarmonyMethod(typeof(ForgeRefinement), nameof(CheckCap)),
				transpiler: new HarmonyMethod(typeof(ForgeRefinement), nameof(GuardBreak)));
			harmony.Patch(
				AccessTools.Method(typeof(Upgrader), nameof(Upgrader.AddGlow)),
				prefix: new HarmonyMethod(typeof(ForgeRefinement), nameof(AllowGlow)));
		}

		private static IEnumerable<CodeInstruction> GuardBreak(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> original = instructions.ToList();
			if (FailureTranspiler.TryPatch(
				original,
				AccessTools.Field(typeof(Upgrader), nameof(Upgrader.m_upgradeItem)),
				AccessTools.Method(typeof(ForgeRefinement), nameof(RestoreItem)),
				out List<CodeInstruction> patched,
				out string error))
			{
				return patched;
			}
			// A Forge whose code no longer matches keeps its own behaviour.
			Plugin.Log.LogError(error);
			return original;
		}

		// Called where the Forge would destroy the item; true means it was refined instead.
		internal static bool RestoreItem(ItemDrop.ItemData item, Player player)
		{
			if (!ForgeNetwork.IsOn(ForgeFeature.BadLuckProtection))
			{
				return false;
			}
			// The broken item is gone, so its breaks are counted on the player, by item and quality.
			string key = BreaksKey + item.m_shared.m_name + "." + item.m_quality;
			player.m_customData.TryGetValue(key, out string recorded);
			int breaks = recorded == null ? 0 : int.Parse(recorded);
			if (breaks < 2)
			{
				player.m_customData[key] = (breaks + 1).ToString();
				return false;
			}
			player.m_customData.Remove(key);
			item.m_quality++;
			player.Message(MessageHud.MessageType.Center, "Bad luck protection: " + item.m_shared.m_name + " did not break and reached quality " + item.m_quality);
			return true;
		}

		private static bool CheckCap(Upgrader __instance, Player player)
		{
			ItemDrop.ItemData item = __instance.m_upgradeItem;
			if (ForgeNetwork.IsOn(ForgeFeature.RefinementCap)
				&& item.m_quality >= item.m_shared.m_maxQuality + ForgeNetwork.EffectiveRules.Value.ExtraLevels)
			{
				player.Message(MessageHud.MessageType.Center, item.m_shared.m_name + " is at the refinement cap (quality " + item.m_quality + ")");
				return false;
			}
			return true;
		}

		private static bool AllowGlow()
		{
			return !ForgeNetwork.IsOn(ForgeFeature.HideForgeGlow);
		}
	}
}
