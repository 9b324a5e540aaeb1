// Stand-in for the host Forge mod: the Forge's refinement with its three outcomes and the glow on
// refined equipment. Its log strings and field names are the host's, spellings included.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Upgrader : MonoBehaviour
{
	public ItemDrop.ItemData m_upgradeItem;
	public float m_successChance = 0.5f;
	public float m_breakChance = 0.8f;
	public ItemDrop m_material;
	public int m_breakReturnIngreientsAmount = 2;

	// Below the success chance the item gains a level, below the break chance it is destroyed and
	// part of the material comes back, else it loses a level.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Upgrade(Player player)
	{
		float roll = UnityEngine.Random.value;
		if (roll < m_successChance)
		{
			m_upgradeItem.m_quality++;
			Debug.Log("Upgrader <color=yellow>succeeded</color>: " + m_upgradeItem.m_shared.m_name + " is now quality " + m_upgradeItem.m_quality);
		}
		else if (roll < m_breakChance)
		{
			Debug.Log("Upgrader <color=red>BROKE</color>: " + m_upgradeItem.m_shared.m_name);
			player.GetInventory().RemoveItem(m_upgradeItem);
			ItemDrop.ItemData refund = m_material.m_itemData.Clone();
			refund.m_stack = m_breakReturnIngreientsAmount;
			player.GetInventory().AddItem(refund);
		}
		else
		{
			Debug.Log("Upgrader <color=orange>FAILED</orange>");
			m_upgradeItem.m_quality = Math.Max(1, m_upgradeItem.m_quality - 1);
		}
		m_upgradeItem = null;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void AddGlow(GameObject visual, ItemDrop.ItemData item)
	{
		if (item.m_quality > item.m_shared.m_maxQuality)
		{
			new GameObject("Forge Glow").transform.SetParent(visual.transform, false);
		}
	}
}
