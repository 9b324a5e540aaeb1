/*
 * Holds the Forge settings in the form sent over the network and tracks which side supplies them.
 * ForgeRules packs the feature flags and the extra level count, and Decode validates received
 * values. ForgeSession records whether this side is the host and which connection may supply
 * rules, and it discards received rules whenever either changes.
 */
namespace ForgeOfPotentialRepair
{
	internal readonly struct ForgeRules
	{
		internal const int Protocol = 1;
		internal const int MaximumExtraLevels = 100;
		private const ForgeFeature KnownFeatures = ForgeFeature.BadLuckProtection
			| ForgeFeature.IdolPromotion
			| ForgeFeature.IdolConversion
			| ForgeFeature.RefinementCap
			| ForgeFeature.HideForgeGlow;

		internal readonly ForgeFeature Features;
		internal readonly int ExtraLevels;

		internal ForgeRules(ForgeFeature features, int extraLevels)
		{
			Features = features;
			ExtraLevels = extraLevels;
		}

		internal bool Has(ForgeFeature feature)
		{
			// True when any bit of the given flags is set.
			return (Features & feature) != 0;
		}

		internal bool SameAs(ForgeRules other)
		{
			return Features == other.Features && ExtraLevels == other.ExtraLevels;
		}

		internal static ForgeRules? Decode(int protocol, int flags, int extraLevels)
		{
			// Rejects a different protocol, unknown flag bits, or a level count outside 0 to
			// MaximumExtraLevels.
			if (protocol != Protocol || (flags & ~(int)KnownFeatures) != 0
				|| extraLevels < 0 || extraLevels > MaximumExtraLevels)
			{
				return null;
			}
			return new ForgeRules((ForgeFeature)flags, extraLevels);
		}
	}

	// Singleplayer rules remain local. Multiplayer rules are supplied only by the
	// host and are therefore not shared with singleplayer.
	internal sealed class ForgeSession
	{
		internal bool IsHost { get; private set; }
		internal ForgeRules? RemoteRules { get; private set; }
		private object hostConnection;

		internal bool SetContext(bool isHost, object connection)
		{
			// Returns true only on a change, which ForgeNetwork uses to restart its settings
			// requests.
			if (IsHost == isHost && hostConnection == connection)
			{
				return false;
			}
			IsHost = isHost;
			hostConnection = connection;
			RemoteRules = null;
			return true;
		}

		internal bool TryApply(object from, int protocol, int features, int extraLevels)
		{
			// Only a non-host accepts rules, and only from the exact connection object set by
			// SetContext.
			if (IsHost || hostConnection == null || from != hostConnection)
			{
				return false;
			}
			ForgeRules? rules = ForgeRules.Decode(protocol, features, extraLevels);
			if (!rules.HasValue)
			{
				return false;
			}
			RemoteRules = rules;
			return true;
		}
	}
}
