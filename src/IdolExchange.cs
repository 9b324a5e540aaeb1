using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfPotentialRepair
{
	// At the Forge the crafting panel gets Upgrade, Promote and Convert tabs. Promote and Convert
	// list the idol exchanges as recipes and carry them out instead of Valheim's crafting.
	internal static class IdolExchange
	{
		// Each tier's material, then its two idol types, which are each other's opposite.
		private static readonly string[,] Tiers =
		{
			{ "Bronze", "IdolAttack1", "IdolDefense1" },
			{ "Iron", "IdolAttack2", "IdolDefense2" },
			{ "Silver", "IdolAttack3", "IdolDefense3" }
		};
		private const string Coins = "Coins";

		private static ExchangeTabBar bar;
		// Null is Upgrade, true is Promote and false is Convert, as the bar reports them.
		private static bool? selected;

		internal static void ApplyPatches(Harmony harmony)
		{
			harmony.Patch(
				AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel)),
				postfix: new HarmonyMethod(typeof(IdolExchange), nameof(ShowExchanges)));
			harmony.Patch(
				AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)),
				prefix: new HarmonyMethod(typeof(IdolExchange), nameof(Exchange)));
		}

		private static void ShowExchanges(InventoryGui __instance)
		{
			bool promotion = ForgeNetwork.IsOn(ForgeFeature.IdolPromotion);
			bool conversion = ForgeNetwork.IsOn(ForgeFeature.IdolConversion);
			CraftingStation station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
			if (!(promotion || conversion) || !station || !station.GetComponent<Upgrader>())
			{
				selected = null;
				bar?.Hide();
				return;
			}
			// A new InventoryGui has new native tabs, so the bar is built again beside them.
			if (bar == null || !bar.Matches(__instance.m_tabCraft, __instance.m_tabUpgrade))
			{
				bar?.Destroy();
				bar = new ExchangeTabBar(__instance.m_tabCraft, __instance.m_tabUpgrade, (RectTransform)__instance.m_tabCraft.transform.parent, Select);
			}
			if ((selected == true && !promotion) || (selected == false && !conversion))
			{
				selected = null;
			}
			bar.Show(promotion, conversion, selected);
			List<Recipe> recipes = __instance.m_availableRecipes;
			for (int tier = 0; tier < 3 && selected.HasValue; tier++)
			{
				for (int type = 1; type <= 2; type++)
				{
					if (selected == false)
					{
						recipes.Add(CreateRecipe(Tiers[tier, 3 - type], Tiers[tier, type], 1, Coins, 10));
					}
					else if (tier > 0)
					{
						recipes.Add(CreateRecipe(Tiers[tier, type], Tiers[tier - 1, type], 2, Tiers[tier, 0], 1));
					}
				}
			}
		}

		private static Recipe CreateRecipe(string product, string idol, int idolAmount, string catalyst, int catalystAmount)
		{
			Recipe recipe = new Recipe();
			recipe.m_item = Prefab(product);
			recipe.m_resources = new[]
			{
				new Piece.Requirement { m_resItem = Prefab(idol), m_amount = idolAmount },
				new Piece.Requirement { m_resItem = Prefab(catalyst), m_amount = catalystAmount }
			};
			return recipe;
		}

		private static ItemDrop Prefab(string name)
		{
			return ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
		}

		private static void Select(bool? tab)
		{
			selected = tab;
			// The exchanges are listed in the native Craft view, so Promote and Convert open it.
			if (tab.HasValue)
			{
				InventoryGui.instance.OnTabCraft();
			}
			else
			{
				InventoryGui.instance.OnTabUpgrade();
			}
		}

		private static bool Exchange(InventoryGui __instance, Player player)
		{
			if (!selected.HasValue)
			{
				return true;
			}
			Recipe recipe = __instance.m_selectedRecipe;
			ItemDrop.ItemData product = recipe.m_item.m_itemData.Clone();
			product.m_stack = 1;
			product.m_worldLevel = Game.m_worldLevel;
			product.m_dropPrefab = recipe.m_item.gameObject;
			Piece.Requirement idol = recipe.m_resources[0];
			Piece.Requirement catalyst = recipe.m_resources[1];
			Inventory inventory = player.GetInventory();
			ExchangePlan plan = ExchangePlan.Create(
				inventory,
				idol.m_resItem.m_itemData,
				idol.m_amount,
				catalyst.m_resItem.m_itemData,
				catalyst.m_amount,
				product,
				out ExchangePlan.Problem problem);
			if (plan == null)
			{
				player.Message(MessageHud.MessageType.Center, problem == ExchangePlan.Problem.NoSpace
					? "No space for " + product.m_shared.m_name
					: "Missing " + Describe(problem == ExchangePlan.Problem.MissingIdol ? idol : catalyst));
				return false;
			}
			plan.Commit(inventory);
			player.Message(MessageHud.MessageType.Center, "Exchanged " + Describe(idol) + " and " + Describe(catalyst) + " for " + product.m_shared.m_name);
			// Valheim's crafting never runs for an exchange.
			return false;
		}

		private static string Describe(Piece.Requirement requirement)
		{
			return requirement.m_amount + " " + requirement.m_resItem.m_itemData.m_shared.m_name;
		}

		internal static void Stop()
		{
			bar?.Destroy();
			bar = null;
			selected = null;
		}
	}
}
