// Stand-in for Jotunn's Jotunn.Managers.PieceManager (not the real library): custom pieces on their piece tables and in ZNetScene.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager instance;
        public static PieceManager Instance => instance ??= new PieceManager();

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        internal static void ResetState() => instance = null;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab || !customPiece.PiecePrefab.GetComponent<Piece>())
            {
                Main.Log.LogError("Cannot add a piece without a prefab holding a Piece");
                return false;
            }
            if (Pieces.Exists(p => p.PiecePrefab && p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Main.Log.LogWarning($"Piece {customPiece.PiecePrefab.name} already added");
                return false;
            }
            if (!PrefabManager.Instance.Register(customPiece.PiecePrefab, BepInExUtils.GetSourceModMetadata())) return false;
            Pieces.Add(customPiece);
            RegisterInPieceTable(customPiece);
            return true;
        }

        internal void RegisterInPieceTables()
        {
            foreach (CustomPiece piece in Pieces) RegisterInPieceTable(piece);
        }

        private void RegisterInPieceTable(CustomPiece piece)
        {
            if (!piece.PiecePrefab) return;
            PieceTable table = FindPieceTable(piece.PieceTable);
            if (!table)
            {
                Main.Log.LogWarning($"Piece table {piece.PieceTable} for {piece.PiecePrefab.name} is not available yet");
                return;
            }
            if (table.m_pieces == null) table.m_pieces = new List<GameObject>();
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }

        // By the table prefab's name; the hammer's table also through the Hammer item's build pieces.
        private static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "Hammer") name = PieceTables.Hammer;
            PieceTable table = PrefabManager.Instance.GetPrefab(name)?.GetComponent<PieceTable>();
            if (table || name != PieceTables.Hammer) return table;
            ItemDrop hammer = PrefabManager.Instance.GetPrefab("Hammer")?.GetComponent<ItemDrop>();
            return hammer != null ? hammer.m_itemData?.m_shared?.m_buildPieces : null;
        }
    }
}
