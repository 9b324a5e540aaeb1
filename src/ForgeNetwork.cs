/*
 * Distributes the host's Forge settings to clients over per-peer RPCs and decides which rules
 * apply locally. Harmony patches on ZNet track the current network object and register handlers on
 * each new peer. Update is called from outside and detects world changes. On the host it
 * rebroadcasts rules to subscribed clients, checking at most once per second and sending only when
 * the rules change. On a client it requests settings up to twice and then logs once. All state
 * resets whenever the tracked network object changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfPotentialRepair
{
	// Settings travel over each peer's direct RPC connection. Handlers are
	// registered when a connection is created; the host answers requests and
	// pushes later changes to the clients that asked.
	internal static class ForgeNetwork
	{
		private const string RequestRpc = "local.forgeofpotentialrepair.RequestSettings.v1";
		private const string SettingsRpc = "local.forgeofpotentialrepair.Settings.v1";

		private static ZNet world;
		private static ForgeRules? lastBroadcast;
		private static float checkAgainAt;
		private static int requestsSent;
		private static bool loggedMissingHost;

		/// <summary>
		/// Clients have no rules until the host answers, so IsOn reports every feature off until
		/// then.
		/// </summary>
		internal static ForgeRules? EffectiveRules
		{
			get
			{
				return Session.IsHost
					? Plugin.Settings.GetRules()
					: Session.RemoteRules;
			}
		}

		internal static bool IsOn(ForgeFeature feature)
		{
			ForgeRules? rules = EffectiveRules;
			return rules.HasValue && rules.Value.Has(feature);
		}

		internal static void ApplyPatches(Harmony harmony)
		{
			// Track the active network object from startup until it is destroyed.
			harmony.Patch(
				AccessTools.Method(typeof(ZNet), "Awake", Type.EmptyTypes),
				prefix: new HarmonyMethod(typeof(ForgeNetwork), nameof(OnWorldStarting)));
			harmony.Patch(
				AccessTools.Method(typeof(ZNet), "OnDestroy", Type.EmptyTypes),
				prefix: new HarmonyMethod(typeof(ForgeNetwork), nameof(OnWorldEnding)));
			// Register the settings handlers on every new connection.
			harmony.Patch(
				AccessTools.Method(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) }),
				postfix: new HarmonyMethod(typeof(ForgeNetwork), nameof(RegisterPeer)));
		}

		private static void OnWorldStarting(ZNet __instance)
		{
			SwitchWorld(__instance);
		}

		private static void OnWorldEnding(ZNet __instance)
		{
			// Only the tracked instance clears state, so destroying a stale object leaves a newer
			// world alone.
			if ((object)world == __instance)
			{
				SwitchWorld(null);
			}
		}

		internal static void Stop()
		{
			SwitchWorld(null);
		}

		/// <summary>
		/// Each reset here keeps subscribers, broadcasts and received rules from one world out of
		/// the next.
		/// </summary>
		private static void SwitchWorld(ZNet net)
		{
			world = net;
			Session.SetContext(false, null);
			Subscribers.Clear();
			lastBroadcast = null;
			ResetRequestTimer();
		}

		private static void ResetRequestTimer()
		{
			checkAgainAt = 0f;
			requestsSent = 0;
			loggedMissingHost = false;
		}

		private static void RegisterPeer(ZNet __instance, ZNetPeer __0)
		{
			// Capture this peer identity; requests are only accepted from
			// the connection that belongs to it.
			ZNetPeer peer = __0;
			if (__instance.IsServer())
			{
				peer.m_rpc.Register<int>(
					RequestRpc,
					(ZRpc rpc, int protocol) =>
					{
						// The handler closes over this peer and instance. It drops a request if
						// the world or role changed, if the protocol differs, or if the request
						// arrived on another connection.
						if ((object)world != __instance || !__instance.IsServer() || protocol != ForgeRules.Protocol
							|| peer.m_rpc != rpc || !peer.IsReady() || !rpc.IsConnected())
						{
							return;
						}
						Subscribers.Add(peer);
						// A new subscriber gets the current rules at once rather than waiting for
						// the next change broadcast.
						SendSettings(rpc, Plugin.Settings.GetRules());
					});
			}
			else if (peer.m_server)
			{
				peer.m_rpc.Register<int, int, int>(
					SettingsRpc,
					(ZRpc rpc, int protocol, int features, int extraLevels) =>
					{
						if ((object)world != __instance || __instance.IsServer()
							|| __instance.GetServerPeer() != peer || peer.m_rpc != rpc)
						{
							return;
						}
						// Read before TryApply so the log fires only for the first accepted
						// settings.
						bool firstSettings = !Session.RemoteRules.HasValue;
						if (Session.TryApply(rpc, protocol, features, extraLevels) && firstSettings)
						{
							Plugin.Log.LogInfo("Forge host settings received. Multiplayer Forge features are active.");
						}
					});
			}
		}

		internal static void Update()
		{
			ZNet net = ZNet.instance;
			// Unity's null check turns a destroyed instance into a real null for the reference
			// comparison below.
			if (!net)
			{
				net = null;
			}
			if ((object)net != world)
			{
				SwitchWorld(net);
			}
			if (net == null)
			{
				return;
			}

			float now = Time.unscaledTime;
			if (net.IsServer())
			{
				// Repeated calls change nothing once the host role is set, because SetContext
				// returns early.
				Session.SetContext(true, null);
				if (now < checkAgainAt)
				{
					return;
				}
				checkAgainAt = now + 1f;
				// Disconnected or unready peers are pruned before any broadcast.
				Subscribers.RemoveWhere(peer => !peer.IsReady() || !peer.m_rpc.IsConnected());
				ForgeRules rules = Plugin.Settings.GetRules();
				// Broadcasts only on change; lastBroadcast is null after a world switch, so the
				// first check always records the rules and sends them.
				if (lastBroadcast.HasValue && lastBroadcast.Value.SameAs(rules))
				{
					return;
				}
				lastBroadcast = rules;
				foreach (ZNetPeer peer in Subscribers)
				{
					SendSettings(peer.m_rpc, rules);
				}
				return;
			}

			ZNetPeer server = net.GetServerPeer();
			ZRpc connection = server != null && server.m_server && server.m_rpc.IsConnected()
				? server.m_rpc
				: null;
			// A new or lost host connection clears the received rules, so the request count
			// restarts from zero.
			if (Session.SetContext(false, connection))
			{
				ResetRequestTimer();
			}
			if (connection == null || Session.RemoteRules.HasValue || now < checkAgainAt)
			{
				return;
			}
			// Example: the first request at time 10 sets the next check to 12, and the second at
			// 12 sets it to 14. At 14, with two requests sent, the inactive message is logged
			// once.
			if (requestsSent < 2)
			{
				requestsSent++;
				checkAgainAt = now + 2f;
				connection.Invoke(RequestRpc, ForgeRules.Protocol);
			}
			else if (!loggedMissingHost)
			{
				loggedMissingHost = true;
				Plugin.Log.LogInfo("Forge features are inactive. This host has not supplied compatible Forge settings.");
			}
		}

		private static void SendSettings(ZRpc connection, ForgeRules rules)
		{
			connection.Invoke(SettingsRpc, ForgeRules.Protocol, (int)rules.Features, rules.ExtraLevels);
		}

		private static readonly HashSet<ZNetPeer> Subscribers = new HashSet<ZNetPeer>();
		internal static readonly ForgeSession Session = new ForgeSession();
	}
}
