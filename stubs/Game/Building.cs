// Stand-in for the game's build menu (the game can't be had here): the pieces a building tool offers and the one
// picked from them.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private Piece m_selected;

    // The menu shows the enabled pieces only.
    public List<Piece> GetAvailablePieces()
    {
        var list = new List<Piece>();
        foreach (var prefab in m_pieces)
        {
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled) list.Add(piece);
        }
        return list;
    }

    public void SetSelected(Piece piece) => m_selected = piece;

    // A picked piece the menu no longer offers can't be placed.
    public Piece GetSelectedPiece() => GetAvailablePieces().Contains(m_selected) ? m_selected : null;
}
