/*
 * Wraps the shared chess engine in the BoardGame interface, keeping the whole position in one
 * ChessBoard. Each engine move travels inside GMove.data, so Make, Notation, Ops and the other
 * per-move queries get back the same ChessMove that Legal produced. Result and the alert and hint
 * texts all read that board. Best passes it to ChessAI with a depth and noise chosen by difficulty
 * level. The remaining members tell the view how to colour squares, label pieces, and build and
 * orient piece models.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Adattatore scacchi sopra al motore condiviso (ChessBoard, ChessAI).
/// </summary>
public class ChessGame : BoardGame
{
    public override string Title => "Scacchi";
    public override int N => 8;
    public override float Cell => 0.022f;

    private ChessBoard b = ChessBoard.Start();

    public override int Side => b.side;
    /// <summary>
    /// Hands out a copy, so writes to the returned array never reach the engine's board.
    /// </summary>
    public override int[] Cells() => (int[])b.sq.Clone();
    public override BoardGame Clone() => new ChessGame { b = b.Clone() };

    /// <summary>
    /// M and G convert in both directions. M casts data directly, so it only accepts a GMove that G
    /// built.
    /// </summary>
    private static ChessMove M(GMove g) => (ChessMove)g.data;
    private static GMove G(ChessMove m) => new GMove { from = m.from, to = m.to, data = m };

    public override List<GMove> Legal()
    {
        var r = new List<GMove>();
        foreach (var m in b.Legal()) r.Add(G(m));
        return r;
    }

    public override void Make(GMove m) => b.Make(M(m));
    public override string Notation(GMove m) => b.Notation(M(m));

    /// <summary>0 Facile=2 ply, 1 Medio=3, 2 Difficile=4.</summary>
    public override GMove Best(int level, int seed)
    { int d = new[] { 2, 3, 4 }[level];
      // Level must be 0, 1 or 2, or the array lookup throws. Only Facile adds noise (90); the
      // other levels get 0.
      int noise = new[] { 90, 0, 0 }[level];
      return G(ChessAI.Best(b, d, 4000, noise, seed)); }

    /// <summary>Presa en passant: il pedone catturato non sta nella casella d'arrivo.</summary>
    public override List<Op> Ops(GMove g)
    {
        var m = M(g);
        var list = new List<Op>();
        // The removal is queued before the move and uses CapturedSq rather than m.to. This way an
        // en passant pawn disappears from its own square before the mover arrives.
        if (m.IsCapture) list.Add(Op.Remove(b.CapturedSq(m)));
        list.Add(Op.Move(m.from, m.to));
        // When flag 4 (castling) is set, the rook's move is queued after the king's.
        if ((m.flags & 4) != 0) list.Add(Op.Move(ChessBoard.RookFrom(m), ChessBoard.RookTo(m)));
        // Multiplying by side turns the engine's promotion piece into a signed code for the
        // mover's colour.
        if (m.promo != 0) list.Add(Op.Promote(m.to, m.promo * b.side));
        return list;
    }

    public override List<int> CapturedSquares(GMove g)
    {
        var m = M(g);
        if (!m.IsCapture) return new List<int>();
        return new List<int> { b.CapturedSq(m) };
    }

    public override bool PromoOk(GMove g, int sq, int expected, int observed)
    {
        var m = M(g);
        // Il braccio può lasciare la regina: basta che sia una pezzo del suo colore.
        return m.promo != 0 && sq == m.to && observed == b.side;
    }

    public override int Result()
    {
        // With no legal moves, a side in check has lost, so the winner is -side; otherwise it is
        // stalemate, returned as 2. A halfmove count of 100 is the fifty-move rule.
        if (b.Legal().Count == 0) return b.InCheck(b.side) ? -b.side : 2;
        if (b.halfmove >= 100) return 2;
        // Solo re contro re: patta. Basta che non ci sia nient'altro sulla scacchiera.
        foreach (int p in b.sq) if (p != 0 && Mathf.Abs(p) != 6) return 0;
        return 2;
    }
    public override string ResultText(int r) =>
        r == 2 ? "Patta." : $"Scacco matto: ha vinto il {SideName(r)}.";

    public override int AlertSquare() => b.InCheck(b.side) ? b.KingSq(b.side) : -1;
    public override string Alert() => b.InCheck(b.side) ? "Scacco!" : "";

    public override string InvalidHint() =>
        b.InCheck(b.side) ? " Sei sotto scacco: devi pararlo." : " Controlla che il tuo re non resti sotto scacco.";

    public override string SideName(int s) => s > 0 ? "Bianco" : "Nero";
    /// <summary>
    /// Square 0 counts as dark, and the colours alternate across both files and ranks.
    /// </summary>
    public override bool DarkSquare(int s) => ((s & 7) + (s >> 3)) % 2 == 0;
    public override string Letter(int code) => ChessBoard.LETTERS[Mathf.Abs(code)].ToString();

    public override GameObject CreatePiece(int code, Transform parent, GameMaterials mats) =>
        ChessPieceFactory.Create(Mathf.Abs(code), code > 0 ? 1 : -1, code > 0 ? mats.white : mats.black, parent);

    public override void RebuildPiece(GameObject go, int code, GameMaterials mats) =>
        ChessPieceFactory.Rebuild(go, Mathf.Abs(code), code > 0 ? 1 : -1,
                                  code > 0 ? mats.white : mats.black);

    public override float RootH(int code) => 0.012f;
    /// <summary>
    /// The yaw sign differs by colour, so the two sides' models face opposite ways.
    /// </summary>
    public override float Yaw(int code) => code > 0 ? 90f : -90f;
}
