// Small working replacement of Jotunn (written from the mod's callers).
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Custom building pieces: into ZNetScene and their piece table (e.g. "Hammer": the Hammer item's m_shared.m_buildPieces).</summary>
    public partial class PieceManager
    {
        private static PieceManager s_instance;
        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

        private readonly HashSet<CustomPiece> _resolved = new HashSet<CustomPiece>();

        internal static void Reset() => s_instance = null;

        /// <summary>Registers the piece (prefab into ZNetScene, piece into its table). False if invalid or the name is taken.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid())
            {
                Logger.Warning("AddPiece: invalid custom piece " + customPiece);
                return false;
            }
            if (Pieces.Exists(p => p.PiecePrefab != null && p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.Warning("AddPiece: a piece called " + customPiece.PiecePrefab.name + " was already added");
                return false;
            }
            if (!PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab)) return false;
            Pieces.Add(customPiece);
            SyncGame();
            return true;
        }

        /// <summary>The piece table called by a tool's item name ("Hammer", "Hoe", "Cultivator") or by its own name ("_HammerPieceTable"); null if none.</summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab != null)
            {
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_buildPieces != null)
                    return drop.m_itemData.m_shared.m_buildPieces;
                var table = prefab.GetComponent<PieceTable>();
                if (table != null) return table;
            }
            if (ObjectDB.instance != null)
            {
                foreach (var item in ObjectDB.instance.m_items)
                {
                    if (item == null) continue;
                    var drop = item.GetComponent<ItemDrop>();
                    var table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                    if (table != null && table.name == name) return table;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike Jötunn, which adds custom pieces to their piece tables when the game's ObjectDB
        /// wakes up, this stub adds them only when AddPiece runs or when SyncGame is called again.
        /// A table that cannot be found yet is skipped silently unless report is true.
        /// </summary>
        internal void SyncGame(bool report = false)
        {
            foreach (var piece in Pieces)
            {
                if (piece.PiecePrefab == null || piece.Piece == null) continue;
                bool complete = _resolved.Contains(piece);
                if (!complete)
                {
                    piece.Piece.m_resources = ItemManager.ResolveRequirements(piece.PieceConfig.Requirements, piece.PiecePrefab.name, out complete);
                    if (!string.IsNullOrEmpty(piece.PieceConfig.CraftingStation))
                        piece.Piece.m_craftingStation = ItemManager.ResolveStation(piece.PieceConfig.CraftingStation);
                    if (complete && (string.IsNullOrEmpty(piece.PieceConfig.CraftingStation) || piece.Piece.m_craftingStation != null))
                        _resolved.Add(piece);
                }
                if (!complete && report) Logger.Warning(piece.PiecePrefab.name + ": some required items are not (yet) in the game");

                PieceTable table = GetPieceTable(piece.PieceTable);
                if (table == null)
                {
                    if (report) Logger.Warning(piece.PiecePrefab.name + ": no piece table called " + piece.PieceTable);
                    continue;
                }
                if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            }
        }
    }
}
