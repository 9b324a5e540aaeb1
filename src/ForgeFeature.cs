using System;

namespace ForgeOfPotentialRepair
{
	// One bit a feature; the host sends them as one int, and ForgeRules.Decode accepts the lowest
	// five bits only.
	[Flags]
	internal enum ForgeFeature
	{
		BadLuckProtection = 1,
		IdolPromotion = 2,
		IdolConversion = 4,
		RefinementCap = 8,
		HideForgeGlow = 16
	}
}
