// Small working replacement of Jotunn (written from the mod's callers).
using System;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A building piece copied from a vanilla piece, named and priced by its PieceConfig; PieceManager.AddPiece puts it in its piece table.</summary>
    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
        /// <summary>Name of the piece table it goes into.</summary>
        public string PieceTable { get; set; }
        public string Category { get; set; }

        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            PieceConfig = pieceConfig ?? new PieceConfig();
            PieceTable = PieceConfig.PieceTable;
            Category = PieceConfig.Category;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (PiecePrefab == null)
            {
                Logger.Warning("CustomPiece " + name + ": base prefab " + basePrefabName + " not found");
                return;
            }
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null)
            {
                Logger.Warning("CustomPiece " + name + ": " + basePrefabName + " has no Piece");
                return;
            }
            if (!string.IsNullOrEmpty(PieceConfig.Name)) Piece.m_name = PieceConfig.Name;
            if (!string.IsNullOrEmpty(PieceConfig.Description)) Piece.m_description = PieceConfig.Description;
            Piece.PieceCategory category;
            if (!string.IsNullOrEmpty(Category) && Enum.TryParse(Category, true, out category))
                Piece.m_category = category;
            Piece.m_enabled = PieceConfig.Enabled;
        }

        public bool IsValid() => PiecePrefab != null && Piece != null;

        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : "(invalid piece)";
    }
}
