using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ForgeOfPotentialRepair
{
	// BepInEx creates this once; it binds the settings and applies every patch, and its
	// destruction undoes them.
	[BepInPlugin(Guid, "ForgeOfPotentialRepair", "1.0.0")]
	internal sealed class Plugin : BaseUnityPlugin
	{
		// The RPC names in ForgeNetwork carry this GUID.
		internal const string Guid = "local.forgeofpotentialrepair";

		internal static ForgeSettings Settings;
		internal static ManualLogSource Log;

		private Harmony harmony;

		private void Awake()
		{
			Log = Logger;
			Settings = new ForgeSettings(Config);
			harmony = new Harmony(Guid);
			ForgeNetwork.ApplyPatches(harmony);
			ForgeRefinement.ApplyPatches(harmony);
			IdolExchange.ApplyPatches(harmony);
		}

		private void Update()
		{
			ForgeNetwork.Update();
		}

		private void OnDestroy()
		{
			ForgeNetwork.Stop();
			IdolExchange.Stop();
			harmony.UnpatchAll(Guid);
		}
	}
}
