// Stand-in for Jotunn's Jotunn.Managers.PieceManager (not the real library): custom pieces on their piece tables and in ZNetScene.
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager instance;
        public static PieceManager Instance => instance ??= new PieceManager();

        private readonly List<CustomPiece> pieces = new List<CustomPiece>();

        internal static void ResetState() => instance = null;

        public void AddPiece(CustomPiece customPiece)
        {
            PrefabManager.Instance.Register(customPiece.PiecePrefab, BepInExUtils.GetSourceModMetadata());
            pieces.Add(customPiece);
            RegisterInPieceTable(customPiece);
        }

        internal void RegisterInPieceTables()
        {
            foreach (CustomPiece piece in pieces) RegisterInPieceTable(piece);
        }

        // The table prefab by name; a piece goes on it once.
        private static void RegisterInPieceTable(CustomPiece piece)
        {
            List<GameObject> table = PrefabManager.Instance.GetPrefab(piece.PieceTable).GetComponent<PieceTable>().m_pieces;
            if (!table.Contains(piece.PiecePrefab)) table.Add(piece.PiecePrefab);
        }
    }
}
