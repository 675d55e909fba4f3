using MelonLoader;

[assembly: MelonInfo(typeof(AutoClearDealsMod.Core), "AutoClearCompletedDeals", "1.0.0", null)]
[assembly: MelonGame("TVGS", "Schedule I")]
