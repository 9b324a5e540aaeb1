/*
 * Drives the plug-in through the example host: each test starts a world with Program.Start, steps
 * it with Tick and Run commands, then checks the inventory, config or console lines captured in a
 * StringWriter. Network tests open real loopback sockets, speak the plug-in's RPCs through a bare
 * ZRpc, and pump both ends until a condition holds. Game time is set by hand through
 * Time.unscaledTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The tests share static state: the plug-in's, Harmony's and the world's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForgeOfPotentialRepair
{
	public sealed class ForgeTests : IDisposable
	{
		/// <summary>
		/// These names must match the plug-in's RPC names, or the bare connection's calls are never
		/// handled.
		/// </summary>
		private const string RequestRpc = "local.forgeofpotentialrepair.RequestSettings.v1";
		private const string SettingsRpc = "local.forgeofpotentialrepair.Settings.v1";
		private readonly StringWriter output = new StringWriter();

		public ForgeTests()
		{
			// xUnit builds a new instance per test, so each test reads only its own output.
			Console.SetOut(output);
		}

		// Destroying the plug-in unpatches Harmony for the next test.
		public void Dispose()
		{
			// After an earlier Stop, the destroyed ZNet tests false, so nothing is stopped twice,
			// and tests that never start a world skip this.
			if (Program.Net)
			{
				Program.Stop();
			}
		}

		private static List<ItemDrop.ItemData> Items => Program.Player.GetInventory().GetAllItems();

		private static string Describe(IEnumerable<ItemDrop.ItemData> items)
		{
			return string.Join(", ", items.Select(i => $"{i.m_shared.m_name} q{i.m_quality} x{i.m_stack} {i.m_gridPos.x}{(i.m_cheated ? " cheated" : "")}"));
		}

		private static void Single(params string[] commands)
		{
			Program.Start();
			Program.Tick();
			Array.ForEach(commands, command => Program.Run(command));
		}

		/// <summary>
		/// Each round services the host world and the test's own connection, then sleeps so the
		/// socket reader threads can deliver. 300 rounds wait at least three seconds.
		/// </summary>
		private static void Pump(ZRpc rpc, Func<bool> until, int rounds = 300)
		{
			for (int i = 0; i < rounds && !until(); i++)
			{
				Program.Tick();
				rpc.Update();
				System.Threading.Thread.Sleep(10);
			}
		}

		[Fact]
		public void DecodeTakesOnlyTheProtocolTheLowFiveBitsAndLevelsUpToAHundred()
		{
			// 17 sets bits 1 and 16, both inside the low five bits, and 32 is the first value past
			// them.
			Assert.Equal(ForgeFeature.BadLuckProtection | ForgeFeature.HideForgeGlow, ForgeRules.Decode(1, 17, 100).Value.Features);
			Assert.Null(ForgeRules.Decode(2, 1, 3));
			Assert.Null(ForgeRules.Decode(1, 32, 3));
			Assert.Null(ForgeRules.Decode(1, 1, -1));
			Assert.Null(ForgeRules.Decode(1, 1, 101));
		}

		[Fact]
		public void SessionTakesRulesOnlyFromItsCurrentHostConnection()
		{
			ForgeSession session = new ForgeSession();
			object host = new object();
			// As server nothing is taken. Becoming a client of host reports a change, and only
			// host's rules are accepted. Repeating the same context reports no change and keeps
			// the rules, while a new connection clears them.
			session.SetContext(true, host);
			Assert.False(session.TryApply(host, 1, 1, 0));
			Assert.True(session.SetContext(false, host));
			Assert.False(session.TryApply(new object(), 1, 1, 0));
			Assert.True(session.TryApply(host, 1, 1, 0));
			Assert.False(session.SetContext(false, host));
			Assert.True(session.RemoteRules.HasValue);
			Assert.True(session.SetContext(false, new object()));
			Assert.False(session.RemoteRules.HasValue);
		}

		[Fact]
		public void PluginBindsSixSettingsAndClampsTheExtraLevels()
		{
			// The clamped 100, not 500, is what the effective rules carry.
			Single("config Refinement MaxExtraQualityLevels 500");
			Assert.Equal(6, Program.Plugins.GetComponent<BepInEx.BaseUnityPlugin>().Config.Keys.Count);
			Assert.Equal(100, ForgeNetwork.EffectiveRules.Value.ExtraLevels);
		}

		[Fact]
		public void HostAnswersRequestsAndPushesOnlyChanges()
		{
			Time.unscaledTime = 100f;
			Program.Start("host", "24561");
			Program.Tick();
			List<string> received = new List<string>();
			ZRpc client = new ZRpc(new TcpClient("127.0.0.1", 24561));
			client.Register<int, int, int>(SettingsRpc, (rpc, protocol, features, levels) => received.Add(features + " " + levels));
			// The protocol 2 request gets no answer, so only one reply arrives.
			client.Invoke(RequestRpc, 2);
			client.Invoke(RequestRpc, 1);
			Pump(client, () => received.Count > 0);
			// With the clock held at 100 the change is not pushed yet. At 101.5 it arrives, and at
			// 103 nothing follows, because nothing else changed.
			Program.Run("config Idol Exchange EnableIdolConversion false");
			Pump(client, () => false, 20);
			Assert.Equal(new[] { "7 3" }, received);
			Time.unscaledTime = 101.5f;
			Pump(client, () => received.Count > 1);
			Time.unscaledTime = 103f;
			Pump(client, () => false, 20);
			Assert.Equal(new[] { "7 3", "3 3" }, received);
		}

		[Fact]
		public void ClientAsksTwiceThenLogsOnceAndTakesTheHostsRules()
		{
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
			TcpListener server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			Time.unscaledTime = 100f;
			Program.Start("join", "127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port.ToString());
			// Start has already connected and the listener queued that connection, so this accept
			// returns at once.
			ZRpc host = new ZRpc(server.AcceptTcpClient());
			int requests = 0;
			host.Register<int>(RequestRpc, (rpc, protocol) => requests++);
			// Seven one-second steps must yield exactly two requests and a single warning.
			for (int second = 0; second <= 6; second++)
			{
				Time.unscaledTime = 100f + second;
				Pump(host, () => false, 10);
			}
			Assert.Equal(2, requests);
			Assert.Single(output.ToString().Split('\n'), line => line.Contains("Forge features are inactive"));
			Assert.False(ForgeNetwork.EffectiveRules.HasValue);
			host.Invoke(SettingsRpc, 1, 8, 5);
			Pump(host, () => ForgeNetwork.EffectiveRules.HasValue);
			Assert.Equal(ForgeFeature.RefinementCap, ForgeNetwork.EffectiveRules.Value.Features);
			server.Stop();
		}

		[Fact]
		public void TranspilerRefusesAMethodWithoutTheForgeMarkers()
		{
			// AddGlow lacks the markers, so TryPatch must report an error instead of patching.
			Assert.False(FailureTranspiler.TryPatch(
				PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(Upgrader), nameof(Upgrader.AddGlow))),
				AccessTools.Field(typeof(Upgrader), nameof(Upgrader.m_upgradeItem)),
				AccessTools.Method(typeof(ForgeRefinement), nameof(ForgeRefinement.RestoreItem)),
				out _,
				out string error));
			Assert.Contains("markers", error);
		}

		[Fact]
		public void ThirdBreakAtOneQualityIsRestoredUnlessProtectionIsOff()
		{
			// The forge keeps success 0 and break 1 for the later plain refines. The expected
			// strings show two breaks leaving four Iron in slot 0, and the third attempt keeping
			// the last sword at quality 2.
			Single("give SwordIron 3", "refine 1 0 1", "refine 1 0 1");
			Assert.Equal("SwordIron q1 x1 2, Iron q1 x4 0", Describe(Items));
			Program.Run("refine 1");
			Assert.Equal("SwordIron q2 x1 2, Iron q1 x4 0", Describe(Items));
			Assert.Empty(Program.Player.m_customData);
			Single("config Refinement BadLuckProtection false", "give SwordIron 3", "refine 1 0 1", "refine 1", "refine 1");
			Assert.Equal("Iron q1 x6 0", Describe(Items));
		}

		[Fact]
		public void CapStopsRefinementAtMaxQualityPlusExtraLevelsWhileOn()
		{
			// SwordIron's four qualities plus one extra level make a cap of 5. With the cap off,
			// one more refine reaches 6.
			Single("config Refinement EnableRefinementCap true", "config Refinement MaxExtraQualityLevels 1", "give SwordIron");
			for (int i = 0; i < 6; i++)
			{
				Program.Run("refine 1 1 1");
			}
			Assert.Equal(5, Items[0].m_quality);
			Program.Run("config Refinement EnableRefinementCap false");
			Program.Run("refine 1");
			Assert.Equal(6, Items[0].m_quality);
		}

		[Fact]
		public void GlowIsAddedToRefinedEquipmentUnlessHidden()
		{
			Single("give SwordIron", "refine 1 1 1", "refine 1", "refine 1", "refine 1");
			GameObject shown = new GameObject("shown");
			Upgrader.AddGlow(shown, Items[0]);
			Program.Run("config Appearance HideForgeGlow true");
			GameObject hidden = new GameObject("hidden");
			Upgrader.AddGlow(hidden, Items[0]);
			Assert.Equal(new[] { 1, 0 }, new[] { shown.transform.childCount, hidden.transform.childCount });
		}

		[Fact]
		public void PromotionAndConversionRunThroughTheForgePanel()
		{
			// Two IdolAttack1 and one Iron become IdolAttack2. The third conversion recipe then
			// uses it and the ten Coins.
			Single("forge", "give IdolAttack1 2", "give Iron", "tab promote", "craft 1");
			Assert.Equal("IdolAttack2 q1 x1 0", Describe(Items));
			Program.Run("give Coins 10");
			Program.Run("tab convert");
			Program.Run("craft 3");
			Assert.Equal("IdolDefense2 q1 x1 0", Describe(Items));
		}

		[Fact]
		public void EachExchangeProblemIsToldAndLeavesTheInventoryUnchanged()
		{
			Single("forge", "tab promote", "give IdolAttack1");
			// Each step expects craft 1 to fail with that message and change nothing, then sets up
			// the next problem. The last setup fills all 32 slots, and crafting would free none
			// for the product.
			foreach (string[] step in new[]
			{
				new[] { "Missing 2 IdolAttack1", "give IdolAttack1 2" },
				new[] { "Missing 1 Iron", "give Iron 2", "give Coins", "give SwordIron 29" },
				new[] { "No space for IdolAttack2" }
			})
			{
				string before = Describe(Items);
				Program.Run("craft 1");
				Assert.Equal(before, Describe(Items));
				Assert.Contains(step[0], output.ToString());
				Array.ForEach(step.Skip(1).ToArray(), command => Program.Run(command));
			}
		}

		[Fact]
		public void PlanStacksFillsFreedSlotsAndKeepsCheatedAndWorldLevelsApart()
		{
			Single();
			int worldLevel = 0;
			ItemDrop.ItemData Item(string name, int stack, bool cheated = false)
			{
				ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
				item.m_stack = stack;
				item.m_cheated = cheated;
				return item;
			}
			// Each exchange uses a one-row bag and costs two IdolAttack1 and one Iron. Only a plan
			// that was created is committed.
			string Exchange(int width, params ItemDrop.ItemData[] items)
			{
				Inventory bag = new Inventory("bag", width, 1);
				Array.ForEach(items, item => bag.AddItem(item));
				ItemDrop.ItemData product = Item("IdolAttack2", 1);
				product.m_worldLevel = worldLevel;
				ExchangePlan plan = ExchangePlan.Create(bag, Item("IdolAttack1", 0), 2, Item("Iron", 0), 1, product, out ExchangePlan.Problem problem);
				plan?.Commit(bag);
				return problem + ": " + Describe(bag.GetAllItems());
			}
			// Both inputs are used up, and the product joins the stack in slot 2.
			Assert.Equal("None: IdolAttack2 q1 x2 2", Exchange(3, Item("IdolAttack1", 2), Item("Iron", 1), Item("IdolAttack2", 1)));
			// Iron 5 leaves 4 behind, and the product takes the idols' freed slot 0.
			Assert.Equal("None: Iron q1 x4 1, IdolAttack2 q1 x1 0", Exchange(2, Item("IdolAttack1", 2), Item("Iron", 5)));
			// Three idols leave one behind and Iron keeps its slot, so no slot is freed.
			Assert.Equal("NoSpace: IdolAttack1 q1 x3 0, Iron q1 x5 1", Exchange(2, Item("IdolAttack1", 3), Item("Iron", 5)));
			// The product of cheated idols is cheated, so it cannot join the plain stack and takes
			// slot 0.
			Assert.Equal("None: IdolAttack2 q1 x1 2, IdolAttack2 q1 x1 0 cheated", Exchange(3, Item("IdolAttack1", 2, true), Item("Iron", 1), Item("IdolAttack2", 1)));
			worldLevel = 1;
			// With the product at world level 1, the level-0 idols are reported missing.
			Assert.Equal("MissingIdol: IdolAttack1 q1 x2 0, Iron q1 x1 1", Exchange(2, Item("IdolAttack1", 2), Item("Iron", 1)));
		}

		[Fact]
		public void TabBarFollowsFeaturesStationAndInventoryGui()
		{
			// With conversion off only two tabs show, each taking half the bar. The native Craft
			// tab has alpha 0 at the forge and alpha 1 after leaving. A new InventoryGui destroys
			// the old bar and builds a fresh one.
			Single("config Idol Exchange EnableIdolConversion false", "forge");
			InventoryGui first = Program.Gui;
			RectTransform bar = (RectTransform)first.m_tabCraft.transform.parent.Find("Forge Exchange Tabs");
			Assert.Equal(new[] { "Forge Upgrade Tab (0, 0)-(0.5, 1)", "Forge Promote Tab (0.5, 0)-(1, 1)" }, Enumerable.Range(0, bar.childCount)
				.Select(i => (RectTransform)bar.GetChild(i)).Where(t => t.gameObject.activeSelf)
				.Select(t => $"{t.gameObject.name} {t.anchorMin}-{t.anchorMax}"));
			Assert.Equal(new Vector2(10f, 10f), bar.anchoredPosition);
			Assert.Equal(new Vector2(400f, 50f), bar.sizeDelta);
			Assert.Equal(0f, first.m_tabCraft.GetComponent<CanvasGroup>().alpha);
			Program.Run("leave");
			Assert.False(bar.gameObject.activeSelf);
			Assert.Equal(1f, first.m_tabCraft.GetComponent<CanvasGroup>().alpha);
			Program.Gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
			Program.Run("forge");
			Assert.False(bar);
			Assert.NotNull(Program.Gui.m_tabCraft.transform.parent.Find("Forge Exchange Tabs"));
		}
	}
}
