// Stand-in for Valheim: items, inventory, player, crafting panel and the network (ZNet, ZRpc over
// loopback TCP, one text line a call) with the members the plug-in and the example call; no game.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public record struct Vector2i(int x, int y);

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new ItemData();

	public class ItemData
	{
		public SharedData m_shared = new SharedData();
		public int m_stack = 1;
		public int m_quality = 1;
		public int m_worldLevel;
		public bool m_cheated;
		public Vector2i m_gridPos;
		public GameObject m_dropPrefab;

		public ItemData Clone() => (ItemData)MemberwiseClone();

		public bool IsSameType(ItemData other)
		{
			return m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;
		}
	}

	public class SharedData
	{
		public string m_name;
		public int m_maxStackSize = 1;
		public int m_maxQuality = 1;
	}
}

public class Inventory
{
	private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
	private readonly int width;
	private readonly int height;

	public Inventory(string name, int w, int h)
	{
		width = w;
		height = h;
	}

	public List<ItemDrop.ItemData> GetAllItems() => items;
	public int GetWidth() => width;
	public int GetHeight() => height;
	public ItemDrop.ItemData GetItemAt(int x, int y) => items.Find(i => i.m_gridPos == new Vector2i(x, y));
	public bool RemoveItem(ItemDrop.ItemData item) => items.Remove(item);

	public bool AddItem(ItemDrop.ItemData item)
	{
		foreach (ItemDrop.ItemData stack in items)
		{
			if (stack.IsSameType(item) && stack.m_cheated == item.m_cheated && stack.m_stack < stack.m_shared.m_maxStackSize)
			{
				int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
				stack.m_stack += moved;
				item.m_stack -= moved;
			}
		}
		for (int i = 0; i < width * height && item.m_stack > 0; i++)
		{
			if (GetItemAt(i % width, i / width) == null)
			{
				item.m_gridPos = new Vector2i(i % width, i / width);
				items.Add(item);
				return true;
			}
		}
		return item.m_stack == 0;
	}
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;
	public List<GameObject> m_items = new List<GameObject>();

	private void Awake() => instance = this;

	public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public static class Game
{
	public static int m_worldLevel;
}

public class CraftingStation : MonoBehaviour
{
	public string m_name;
}

public class MessageHud
{
	public enum MessageType
	{
		TopLeft = 1,
		Center = 2
	}
}

public class Player : MonoBehaviour
{
	public static Player m_localPlayer;
	public Inventory m_inventory = new Inventory("Inventory", 8, 4);
	public CraftingStation m_currentStation;
	public Dictionary<string, string> m_customData = new Dictionary<string, string>();

	public Inventory GetInventory() => m_inventory;
	public CraftingStation GetCurrentCraftingStation() => m_currentStation;
	/// <summary>
	/// Messages go to the console here instead of to Valheim's on-screen hud.
	/// </summary>
	public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public class Piece
{
	public class Requirement
	{
		public ItemDrop m_resItem;
		public int m_amount = 1;
	}
}

public class Recipe
{
	public ItemDrop m_item;
	public int m_amount = 1;
	public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class InventoryGui : MonoBehaviour
{
	public static InventoryGui instance;
	public Button m_tabCraft;
	public Button m_tabUpgrade;
	public List<Recipe> m_availableRecipes = new List<Recipe>();
	public Recipe m_selectedRecipe;

	// The two native tabs sit side by side in one parent, each with its label.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Awake()
	{
		instance = this;
		RectTransform tabs = (RectTransform)new GameObject("Tabs", typeof(RectTransform)).transform;
		tabs.SetParent(transform, false);
		tabs.rect = new Rect(-210f, -35f, 420f, 70f);
		m_tabCraft = Tab(tabs, "Craft", -100f, OnTabCraft);
		m_tabUpgrade = Tab(tabs, "Upgrade", 100f, OnTabUpgrade);
	}

	private static Button Tab(RectTransform tabs, string label, float x, UnityEngine.Events.UnityAction click)
	{
		GameObject tab = new GameObject("Tab" + label, typeof(RectTransform), typeof(Button));
		RectTransform rect = (RectTransform)tab.transform;
		rect.SetParent(tabs, false);
		rect.localPosition = new Vector3(x, 0f, 0f);
		rect.rect = new Rect(-100f, -25f, 200f, 50f);
		new GameObject("Text", typeof(TMP_Text)).transform.SetParent(rect, false);
		tab.GetComponentInChildren<TMP_Text>(true).text = label;
		Button button = tab.GetComponent<Button>();
		button.onClick.AddListener(click);
		return button;
	}

	public void OnTabCraft()
	{
		m_tabCraft.interactable = false;
		m_tabUpgrade.interactable = true;
		UpdateCraftingPanel();
	}

	public void OnTabUpgrade()
	{
		m_tabCraft.interactable = true;
		m_tabUpgrade.interactable = false;
		UpdateCraftingPanel();
	}

	// Vanilla recipes are not modelled: the list starts empty.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateCraftingPanel()
	{
		m_availableRecipes.Clear();
		m_selectedRecipe = null;
	}

	// Vanilla crafting is not modelled.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void DoCrafting(Player player)
	{
	}
}

public class ZNet : MonoBehaviour
{
	public static ZNet instance;
	// Set before the ZNet is created: a server with a port listens on loopback, a client joins host and port.
	public static bool m_isServer = true;
	public static string m_serverHost;
	public static int m_serverPort;

	private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
	private TcpListener listener;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Awake()
	{
		instance = this;
		if (m_isServer && m_serverPort > 0)
		{
			listener = new TcpListener(IPAddress.Loopback, m_serverPort);
			listener.Start();
		}
		else if (!m_isServer)
		{
			try
			{
				OnNewConnection(new ZNetPeer(new ZRpc(new TcpClient(m_serverHost, m_serverPort)), true));
			}
			catch (SocketException e)
			{
				Debug.Log("Could not join " + m_serverHost + ":" + m_serverPort + ": " + e.Message);
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnDestroy()
	{
		listener?.Stop();
		peers.ForEach(p => p.m_rpc.Close());
		peers.Clear();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnNewConnection(ZNetPeer peer) => peers.Add(peer);

	public bool IsServer() => m_isServer;
	public ZNetPeer GetServerPeer() => m_isServer ? null : peers.Find(p => p.m_server);

	private void Update()
	{
		while (listener != null && listener.Pending())
		{
			OnNewConnection(new ZNetPeer(new ZRpc(listener.AcceptTcpClient()), false));
		}
		peers.ForEach(p => p.m_rpc.Update());
		peers.RemoveAll(p => !p.m_rpc.IsConnected());
	}
}

public class ZNetPeer
{
	public ZRpc m_rpc;
	public bool m_server;

	public ZNetPeer(ZRpc rpc, bool server)
	{
		m_rpc = rpc;
		m_server = server;
	}

	/// <summary>
	/// A peer is ready as soon as it is connected here, whereas in Valheim a peer is ready only
	/// once the join handshake has given it an id.
	/// </summary>
	public bool IsReady() => m_rpc.IsConnected();
}

// One call is one text line: the method's name, then its arguments, separated by spaces.
public class ZRpc
{
	private readonly TcpClient client;
	private readonly StreamWriter writer;
	private readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
	private readonly Dictionary<string, Action<string[]>> handlers = new Dictionary<string, Action<string[]>>();
	private volatile bool connected = true;

	public ZRpc(TcpClient client)
	{
		this.client = client;
		writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
		StreamReader reader = new StreamReader(client.GetStream());
		new Thread(() =>
		{
			try
			{
				for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
				{
					received.Enqueue(line);
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException)
			{
			}
			connected = false;
		}) { IsBackground = true }.Start();
	}

	public void Register<T>(string name, Action<ZRpc, T> f) => handlers[name] = a => f(this, Parse<T>(a[1]));

	public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> f)
	{
		handlers[name] = a => f(this, Parse<T1>(a[1]), Parse<T2>(a[2]), Parse<T3>(a[3]));
	}

	public void Invoke(string method, params object[] parameters)
	{
		try
		{
			writer.WriteLine(method + " " + string.Join(" ", parameters));
		}
		catch (Exception e) when (e is IOException || e is ObjectDisposedException)
		{
			connected = false;
		}
	}

	public bool IsConnected() => connected;

	// Handlers run here, on the caller's thread, as Valheim runs them from its update.
	public void Update()
	{
		while (received.TryDequeue(out string line))
		{
			// Arguments are split at every space, so a string argument containing a space arrives
			// in pieces, whereas Valheim's binary packages keep it whole.
			string[] parts = line.Split(' ');
			if (handlers.TryGetValue(parts[0], out Action<string[]> handler))
			{
				handler(parts);
			}
		}
	}

	public void Close()
	{
		connected = false;
		client.Close();
	}

	private static T Parse<T>(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
}
