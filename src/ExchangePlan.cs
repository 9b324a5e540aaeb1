/*
 * Plans an exchange that takes fixed amounts of two resources from an inventory and yields one
 * product item, then applies that plan. Create walks the inventory's item list and records which
 * stacks give how much of each resource. It then picks either a partly filled product stack to
 * grow or a grid slot for the new item. It returns null with a Problem when a resource runs short
 * or no slot exists. Commit later replays those debits without rechecking them, so the inventory
 * should not change between the two calls.
 */
using System;
using System.Collections.Generic;

namespace ForgeOfPotentialRepair
{
	// First, decide which stacks and destination will be used, without changing
	// the player's inventory. A complete plan proves the operation may proceed;
	// Commit then applies those exact same decisions.
	internal sealed class ExchangePlan
	{
		internal enum Problem { None, MissingIdol, MissingCatalyst, NoSpace };

		private readonly ItemDrop.ItemData product;
		/// <summary>
		/// Stacks to reduce and by how much, in inventory order; Debit fills this list and Commit
		/// consumes it.
		/// </summary>
		private readonly List<(ItemDrop.ItemData Stack, int Amount)> debits = new List<(ItemDrop.ItemData Stack, int Amount)>();
		/// <summary>
		/// Null means Commit adds the product as a new item instead of incrementing an existing
		/// stack.
		/// </summary>
		private ItemDrop.ItemData destination;

		/// <summary>
		/// Reflects the product's flag after Debit has ORed in the flag of every stack it drew
		/// from.
		/// </summary>
		internal bool Cheated { get { return product.m_cheated; } }

		private ExchangePlan(ItemDrop.ItemData product)
		{
			this.product = product;
		}

		internal static ExchangePlan Create(Inventory inventory, ItemDrop.ItemData idol, int idolCost, ItemDrop.ItemData catalyst, int catalystCost, ItemDrop.ItemData product, out Problem problem)
		{
			List<ItemDrop.ItemData> items = inventory.GetAllItems();
			ExchangePlan plan = new ExchangePlan(product);
			if (!plan.Debit(items, idol, idolCost))
			{
				problem = Problem.MissingIdol;
				return null;
			}
			if (!plan.Debit(items, catalyst, catalystCost))
			{
				problem = Problem.MissingCatalyst;
				return null;
			}

			// Only a partly filled stack with the same cheated flag can absorb the product, so a
			// product made from any cheated input never merges into a stack that is not cheated.
			plan.destination = items.Find(item => Matches(item, product)
				&& item.IsSameType(product)
				&& item.m_cheated == product.m_cheated
				&& item.m_stack > 0
				&& item.m_stack < item.m_shared.m_maxStackSize);
			if (plan.destination == null)
			{
				// A full stack is normally left untouched. If debiting it creates
				// the first free slot, Valheim's later stacking must keep the
				// manually constructed product in that same slot.
				(ItemDrop.ItemData Stack, int Amount) freedStack = plan.debits.Find(
					debit => debit.Stack.m_stack == debit.Amount);
				// List.Find returns a default tuple when no debit empties its stack, so a null
				// Stack means a free slot must be searched for instead.
				if (freedStack.Stack != null)
				{
					product.m_gridPos = freedStack.Stack.m_gridPos;
				}
				else if (!FindFreeSlot(inventory, out product.m_gridPos))
				{
					problem = Problem.NoSpace;
					return null;
				}
			}

			problem = Problem.None;
			return plan;
		}

		private bool Debit(
			List<ItemDrop.ItemData> items,
			ItemDrop.ItemData resource,
			int remaining)
		{
			foreach (ItemDrop.ItemData item in items)
			{
				// Stacks below the product's world level are skipped. A cost of zero still needs
				// one matching stack, which is recorded with amount zero.
				if (!Matches(item, resource) || item.m_worldLevel < product.m_worldLevel || item.m_stack <= 0)
				{
					continue;
				}

				// Example: cost 2 with stacks of 1 and 3 records (first, 1) and then (second, 1),
				// and returns true.
				int amount = Math.Min(item.m_stack, remaining);
				debits.Add((item, amount));
				product.m_cheated |= item.m_cheated;
				remaining -= amount;
				if (remaining == 0)
				{
					return true;
				}
			}
			// Running out of items leaves partial debits behind; Create then returns null and the
			// plan is dropped.
			return false;
		}

		private static bool Matches(ItemDrop.ItemData item, ItemDrop.ItemData template)
		{
			// Matches on the same shared item data, or on the same non-null drop prefab.
			return item.m_shared == template.m_shared
				|| ((object)template.m_dropPrefab != null && (object)item.m_dropPrefab == template.m_dropPrefab);
		}

		private static bool FindFreeSlot(Inventory inventory, out Vector2i slot)
		{
			// Row-major scan from the top-left; the first empty cell wins.
			for (int y = 0; y < inventory.GetHeight(); y++)
			{
				for (int x = 0; x < inventory.GetWidth(); x++)
				{
					if (inventory.GetItemAt(x, y) == null)
					{
						slot = new Vector2i(x, y);
						return true;
					}
				}
			}
			slot = default(Vector2i);
			return false;
		}

		// Execute only after the player agrees to the complete transaction.
		internal void Commit(Inventory inventory)
		{
			List<ItemDrop.ItemData> items = inventory.GetAllItems();
			foreach ((ItemDrop.ItemData Stack, int Amount) debit in debits)
			{
				// Debits run before the product is added, so a stack emptied here has already
				// freed the slot that Create assigned to the product.
				debit.Stack.m_stack -= debit.Amount;
				if (debit.Stack.m_stack == 0)
				{
					items.Remove(debit.Stack);
				}
			}
			if (destination == null)
			{
				items.Add(product);
			}
			else
			{
				destination.m_stack++;
			}
		}
	}
}
