// Stand-in for Jotunn's Jotunn.Configs (not the real library): piece and item configurations applied by CustomPiece/CustomItem.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    internal sealed class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover = true;
    }

    public class PieceConfig
    {
        internal readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; } = PieceTables.Hammer;
        public string Category { get; set; }
        public string[] Usage { get; set; }

        public void AddRequirement(string item, int amount, bool recover = true)
            => Requirements.Add(new RequirementConfig { Item = item, Amount = amount, Recover = recover });
    }

    public class ItemConfig
    {
        internal readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public int StackSize = -1;

        public void AddRequirement(string item, int amount, int amountPerLevel = 0)
            => Requirements.Add(new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = amountPerLevel });
    }

    public static class PieceTables
    {
        public static string Hammer => "_HammerPieceTable";
    }

    // The names of the game's piece usage tags.
    public static class PieceUsages
    {
        public static string Furniture => "Furniture";
        public static string Storage => "Storage";
        public static string Crafting => "Crafting";
    }
}
