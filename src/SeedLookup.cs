/*
 * Gets a seed prefab's display name from BotanyPotsPlugin.GetSeedDisplayName.
 */
namespace ValheimBotanyPots;

internal static class SeedLookup
{
    internal static string DisplayName(string seedPrefab) => BotanyPotsPlugin.GetSeedDisplayName(seedPrefab);
}
