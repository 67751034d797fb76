// Stand-in for Jotunn's Jotunn.Configs (not the real library): piece and item configurations applied by CustomPiece/CustomItem.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        /// <summary>
        /// Requirements are an internal list of name and amount pairs here; in Jotunn they are a
        /// public array of RequirementConfig.
        /// </summary>
        internal readonly List<(string Item, int Amount)> Requirements = new List<(string, int)>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string[] Usage { get; set; }

        public void AddRequirement(string item, int amount) => Requirements.Add((item, amount));
    }

    public class ItemConfig
    {
        internal readonly List<(string Item, int Amount)> Requirements = new List<(string, int)>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public int StackSize = -1;

        public void AddRequirement(string item, int amount) => Requirements.Add((item, amount));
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
