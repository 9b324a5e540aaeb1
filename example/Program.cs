// The host's part and no more: loads the plug-in as BepInEx would, builds a small world as
// Valheim would, and keeps ticking while it reads one command a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
	/// <summary>
	/// Shared with the tests, which call Start, Tick, Run and Stop directly and read these fields.
	/// Start assigns all five, and Stop destroys the objects behind Plugins and Net.
	/// </summary>
	internal static GameObject Plugins;
	internal static Player Player;
	internal static Upgrader Forge;
	internal static InventoryGui Gui;
	internal static ZNet Net;

	private static void Main(string[] args)
	{
		Start(args);
		// A reader thread fills this queue, so the loop below never blocks on the console and
		// keeps ticking between lines. CompleteAdding at the end of input lets the loop end once
		// the queue is drained.
		BlockingCollection<string> input = new BlockingCollection<string>();
		new Thread(() =>
		{
			for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
			{
				input.Add(line);
			}
			input.CompleteAdding();
		}) { IsBackground = true }.Start();
		Stopwatch clock = Stopwatch.StartNew();
		float resumeAt = 0f;
		while (true)
		{
			// Game time is wall-clock seconds since start, set before each tick.
			Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
			Tick();
			// After a wait command the loop only ticks until resumeAt, so wait 2.5 given at 10 s
			// reads the next line at 12.5 s or later. Otherwise it waits at most 20 ms for a line,
			// so an idle loop still ticks about fifty times a second.
			if (Time.unscaledTime < resumeAt)
			{
				Thread.Sleep(20);
			}
			else if (input.TryTake(out string line, 20))
			{
				if (line.Trim() == "quit")
				{
					break;
				}
				// A failing command, such as equip with no item at that index, is reported and
				// skipped, and resumeAt keeps its old value.
				try
				{
					resumeAt = Time.unscaledTime + Run(line);
				}
				catch (Exception e)
				{
					Console.WriteLine("Cannot do '" + line + "': " + e.Message);
				}
			}
			else if (input.IsCompleted)
			{
				break;
			}
		}
		Stop();
	}

	// No arguments: singleplayer; "host PORT" or "join HOST PORT": multiplayer on loopback.
	internal static void Start(params string[] args)
	{
		Plugins = new GameObject("BepInEx");
		// Every plug-in class in the assembly becomes a component of one object, so its Awake runs
		// here, before ObjectDB, the player, the forge, the GUI and ZNet exist.
		foreach (Type type in Assembly.Load("ForgeOfPotentialRepair").GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
		{
			Console.WriteLine("[Info   :   BepInEx] Loading [" + type.GetCustomAttribute<BepInPlugin>().Name + "]");
			Plugins.AddComponent(type);
		}
		ObjectDB db = new GameObject("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
		AddItem(db, "Coins", 999, 1);
		foreach (string material in new[] { "Bronze", "Iron", "Silver" })
		{
			AddItem(db, material, 30, 1);
		}
		for (int tier = 1; tier <= 3; tier++)
		{
			AddItem(db, "IdolAttack" + tier, 10, 1);
			AddItem(db, "IdolDefense" + tier, 10, 1);
		}
		// The sword is the only item with more than one quality. With a stack size of 1, each
		// sword takes its own slot.
		AddItem(db, "SwordIron", 1, 4);
		Player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
		Player.m_localPlayer = Player;
		GameObject forge = new GameObject("forge", typeof(CraftingStation), typeof(Upgrader));
		forge.GetComponent<CraftingStation>().m_name = "Forge";
		Forge = forge.GetComponent<Upgrader>();
		Forge.m_material = db.GetItemPrefab("Iron").GetComponent<ItemDrop>();
		Gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
		ZNet.m_isServer = args.Length == 0 || args[0] == "host";
		ZNet.m_serverHost = args.Length > 2 ? args[1] : null;
		ZNet.m_serverPort = args.Length > 1 ? int.Parse(args[args.Length - 1]) : 0;
		Net = new GameObject("ZNet", typeof(ZNet)).GetComponent<ZNet>();
	}

	/// <summary>
	/// Registers a prefab under its object name, which is how GetItemPrefab and the give command
	/// find it.
	/// </summary>
	private static void AddItem(ObjectDB db, string name, int maxStack, int maxQuality)
	{
		GameObject prefab = new GameObject(name, typeof(ItemDrop));
		ItemDrop.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
		shared.m_name = name;
		shared.m_maxStackSize = maxStack;
		shared.m_maxQuality = maxQuality;
		db.m_items.Add(prefab);
	}

	/// <summary>
	/// ZNet updates first, so messages received since the last tick reach their handlers before the
	/// plug-in's Update runs.
	/// </summary>
	internal static void Tick()
	{
		Net.gameObject.SendMessage("Update");
		Plugins.SendMessage("Update");
	}

	internal static void Stop()
	{
		UnityEngine.Object.Destroy(Net.gameObject);
		UnityEngine.Object.Destroy(Plugins);
	}

	// Runs one command and returns how many seconds to keep ticking before the next.
	internal static float Run(string line)
	{
		// The second word is read as a 1-based inventory index for refine and equip, so refine 2
		// takes the second listed item. A non-number or an out-of-range index gives null, which
		// makes those commands throw.
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		List<ItemDrop.ItemData> items = Player.GetInventory().GetAllItems();
		ItemDrop.ItemData item = words.Length > 1 && int.TryParse(words[1], out int n) ? items.ElementAtOrDefault(n - 1) : null;
		switch (words.FirstOrDefault())
		{
			case "give":
				// Count defaults to 1, and cheated may stand anywhere: give Iron 5 cheated adds
				// five cheated Iron.
				Give(words[1], words.Length > 2 && int.TryParse(words[2], out int count) ? count : 1, words.Contains("cheated"));
				break;
			case "inv":
				for (int i = 0; i < items.Count; i++)
				{
					Console.WriteLine($"{i + 1}. {items[i].m_shared.m_name} x{items[i].m_stack} quality {items[i].m_quality} at {items[i].m_gridPos.x},{items[i].m_gridPos.y}{(items[i].m_cheated ? " cheated" : "")}");
				}
				break;
			case "forge":
				Player.m_currentStation = Forge.GetComponent<CraftingStation>();
				Gui.OnTabUpgrade();
				Panel();
				break;
			case "leave":
				Player.m_currentStation = null;
				Gui.UpdateCraftingPanel();
				Panel();
				break;
			case "tab":
				// Matches a visible tab by object name, ignoring case, so tab promote finds Forge
				// Promote Tab. A hidden tab counts as absent.
				Button tab = Tabs().Select(t => t.GetComponent<Button>())
					.FirstOrDefault(b => b && Active(b.transform) && b.gameObject.name.Equals("Forge " + words[1] + " Tab", StringComparison.OrdinalIgnoreCase));
				if (!tab)
				{
					Console.WriteLine("There is no " + words[1] + " tab.");
					break;
				}
				tab.onClick.Invoke();
				Panel();
				break;
			case "craft":
				// N is 1-based into the list the last panel printed, and a number past its end
				// throws.
				Gui.m_selectedRecipe = Gui.m_availableRecipes[int.Parse(words[1]) - 1];
				Gui.DoCrafting(Player);
				break;
			case "refine":
				// Chances set here stay on the forge for later refines. refine 1 0 1 sets success
				// 0 and break 1, and a following refine 1 uses them again.
				if (words.Length > 3)
				{
					Forge.m_successChance = float.Parse(words[2], CultureInfo.InvariantCulture);
					Forge.m_breakChance = float.Parse(words[3], CultureInfo.InvariantCulture);
				}
				Forge.m_upgradeItem = item;
				Forge.Upgrade(Player);
				// The item reference is kept, so after Upgrade it reports gone once that object
				// has left the inventory list.
				Console.WriteLine(item.m_shared.m_name + (items.Contains(item) ? " is quality " + item.m_quality : " is gone"));
				break;
			case "equip":
				GameObject visual = new GameObject(item.m_shared.m_name);
				Upgrader.AddGlow(visual, item);
				Console.WriteLine(item.m_shared.m_name + " quality " + item.m_quality + (visual.transform.Find("Forge Glow") ? ": glow" : ": no glow"));
				break;
			case "config":
				ConfigFile config = Plugins.GetComponent<BaseUnityPlugin>().Config;
				IEnumerable<ConfigDefinition> keys = config.Keys;
				if (words.Length > 3)
				{
					// Section names may contain spaces: the section is every word between the
					// first and the last two. config Idol Exchange EnableIdolConversion false sets
					// that key in section Idol Exchange and prints only that entry.
					keys = new[] { new ConfigDefinition(string.Join(" ", words.Skip(1).Take(words.Length - 3)), words[words.Length - 2]) };
					config[keys.First().Section, keys.First().Key].SetSerializedValue(words[words.Length - 1]);
				}
				foreach (ConfigDefinition key in keys)
				{
					Console.WriteLine($"[{key.Section}] {key.Key} = {config[key.Section, key.Key].BoxedValue}");
				}
				break;
			case "wait":
				return float.Parse(words[1], CultureInfo.InvariantCulture);
			default:
				Console.WriteLine("Commands: give NAME [N] [cheated], inv, forge, leave, tab upgrade|promote|convert, craft N, refine N [SUCCESS BREAK], equip N, config [SECTION KEY VALUE], wait SECONDS, quit");
				break;
		}
		return 0f;
	}

	private static void Give(string name, int count, bool cheated)
	{
		// Each unit is its own clone of the prefab's item data. When one does not fit, the units
		// already added stay.
		ItemDrop prefab = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
		for (int i = 0; i < count; i++)
		{
			ItemDrop.ItemData item = prefab.m_itemData.Clone();
			item.m_worldLevel = Game.m_worldLevel;
			item.m_cheated = cheated;
			item.m_dropPrefab = prefab.gameObject;
			if (!Player.GetInventory().AddItem(item))
			{
				Console.WriteLine("The inventory is full.");
				return;
			}
		}
	}

	// Every tab under the native tabs' parent, the plug-in's included.
	internal static IEnumerable<Transform> Tabs()
	{
		Transform parent = Gui.m_tabCraft.transform.parent;
		// A child with no Button is treated as a group, and its direct children are taken instead,
		// one level deep only.
		return Enumerable.Range(0, parent.childCount).Select(parent.GetChild)
			.SelectMany(t => t.GetComponent<Button>() ? new[] { t } : Enumerable.Range(0, t.childCount).Select(t.GetChild));
	}

	/// <summary>
	/// True when the transform and every ancestor are active. The null parent above the root ends
	/// the recursion with true.
	/// </summary>
	private static bool Active(Transform t)
	{
		return !t || (t.gameObject.activeSelf && Active(t.parent));
	}

	/// <summary>
	/// Each tab is expected to have a TMP_Text below it. The recipe numbers printed here are the
	/// ones craft N takes.
	/// </summary>
	private static void Panel()
	{
		foreach (Button tab in Tabs().Select(t => t.GetComponent<Button>()))
		{
			RectTransform rect = (RectTransform)tab.transform;
			CanvasGroup group = tab.GetComponent<CanvasGroup>();
			Console.WriteLine($"{tab.gameObject.name} \"{tab.GetComponentInChildren<TMP_Text>(true).text}\" active {Active(rect)} interactable {tab.interactable} anchors {rect.anchorMin}-{rect.anchorMax}{(group ? " alpha " + group.alpha : "")}");
		}
		for (int i = 0; i < Gui.m_availableRecipes.Count; i++)
		{
			Recipe recipe = Gui.m_availableRecipes[i];
			Console.WriteLine($"{i + 1}. {recipe.m_item.gameObject.name} <- {string.Join(" + ", recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.gameObject.name))}");
		}
	}
}
