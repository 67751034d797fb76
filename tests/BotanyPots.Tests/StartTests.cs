using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimBotanyPots;
using Xunit;

namespace BotanyPots.Tests
{
    public sealed class StartTests : GameTest
    {
        [Fact]
        public void Load_binds_the_config_registers_texts_and_applies_every_patch()
        {
            Launch();
            string config = File.ReadAllText(Path.Combine(ConfigPath, BotanyPotsPlugin.GUID + ".cfg"));
            foreach (string key in new[] { "SecondsPerItem", "MaxOutputItems", "ProductionPerformance", "DeepTraceEnabled",
                "DeepTraceMaxLinesPerMinute", "UiSnapshotSeconds", "Enabled", "UnknownTier", "CapUnverifiedTierAt3", "IncludeCraftingConsumables" })
                Assert.Contains(key + " = ", config);
            Assert.Equal("Seed Table", BotanyLocalization.Text("seed_table"));
            var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "GetHoverText"));
            Assert.Contains(BotanyPotsPlugin.GUID, patched.Owners);
            Assert.Empty(Errors);
        }
    }
}
