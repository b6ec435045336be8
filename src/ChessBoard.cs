using System;
using System.Collections.Generic;

/// <summary>Mossa di scacchi: flag 1 presa, 2 en passant, 4 arrocco, 8 spinta doppia del pedone.</summary>
public class ChessMove
{
    public int from, to, promo, flags;    // promo: 0 o il tipo del pezzo scelto
    public bool IsCapture => (flags & 1) != 0;
}

/// <summary>
/// Posizione di scacchi: casa = traversa * 8 + colonna (a1 = 0, h8 = 63), pezzi con segno
/// (+ bianco, − nero): 1 pedone, 2 cavallo, 3 alfiere, 4 torre, 5 donna, 6 re.
/// </summary>
public class ChessBoard
{
    public const string LETTERS = " PCATDR";
    public int[] sq = new int[64];
    public int side = 1;
    public int halfmove;                  // semimosse dall'ultima presa o mossa di pedone
    private int castle = 15;              // 1 0-0 bianco, 2 0-0-0 bianco, 4 e 8 lo stesso per il nero
    private int ep = -1;                  // casa di presa en passant, -1 nessuna
    private int kw = 4, kb = 60;          // case dei due re

    /// <summary>
    /// Directions as (file, rank) pairs. In KG even indices are orthogonal (rook) and odd ones
    /// diagonal (bishop).
    /// </summary>
    private static readonly int[] KN = { 1, 2, 2, 1, 2, -1, 1, -2, -1, -2, -2, -1, -2, 1, -1, 2 };
    private static readonly int[] KG = { 1, 0, 1, 1, 0, 1, -1, 1, -1, 0, -1, -1, 0, -1, 1, -1 };

    public static ChessBoard Start()
    {
        var b = new ChessBoard();
        int[] back = { 4, 2, 3, 5, 6, 3, 2, 4 };
        for (int f = 0; f < 8; f++)
        { b.sq[f] = back[f]; b.sq[8 + f] = 1; b.sq[48 + f] = -1; b.sq[56 + f] = -back[f]; }
        return b;
    }

    public ChessBoard Clone() => new ChessBoard
    { sq = (int[])sq.Clone(), side = side, halfmove = halfmove, castle = castle, ep = ep, kw = kw, kb = kb };

    public int KingSq(int s) => s > 0 ? kw : kb;
    public bool InCheck(int s) => Attacked(KingSq(s), -s);

    /// <summary>Torre dell'arrocco: dall'angolo alla casa scavalcata dal re.</summary>
    public static int RookFrom(ChessMove m) => m.to > m.from ? m.from + 3 : m.from - 4;
    public static int RookTo(ChessMove m) => (m.from + m.to) / 2;
    /// <summary>En passant: il pedone preso sta sulla traversa di partenza, colonna d'arrivo.</summary>
    public int CapturedSq(ChessMove m) => (m.flags & 2) != 0 ? (m.from & ~7) | (m.to & 7) : m.to;

    /// <summary>La casa s è attaccata dal colore by?</summary>
    internal bool Attacked(int s, int by)
    {
        int f = s & 7, r = s >> 3, pr = r - by;
        // I pedoni di by attaccano dalla traversa precedente nel loro senso di marcia.
        if (pr >= 0 && pr < 8)
            for (int df = -1; df <= 1; df += 2)
                if (f + df >= 0 && f + df < 8 && sq[pr * 8 + f + df] == by) return true;
        for (int i = 0; i < 8; i++)
        {
            int nf = f + KN[2 * i], nr = r + KN[2 * i + 1];
            if (nf >= 0 && nf < 8 && nr >= 0 && nr < 8 && sq[nr * 8 + nf] == 2 * by) return true;
            int dx = KG[2 * i], dy = KG[2 * i + 1];
            for (nf = f + dx, nr = r + dy; nf >= 0 && nf < 8 && nr >= 0 && nr < 8; nf += dx, nr += dy)
            {
                int p = sq[nr * 8 + nf] * by;
                if (p == 0) continue;
                // Il re conta solo sulla prima casa del raggio.
                if (p == 5 || p == (i % 2 == 0 ? 4 : 3)) return true;
                if (p == 6 && nf == f + dx && nr == r + dy) return true;
                break;
            }
        }
        return false;
    }

    /// <summary>
    /// Pseudo-legal moves: the mover's king may be left in check, so callers filter after Do.
    /// With caps only captures are generated (promotions that capture included).
    /// </summary>
    internal void Gen(List<ChessMove> l, bool caps)
    {
        for (int s = 0; s < 64; s++)
        {
            int p = sq[s] * side; if (p <= 0) continue;
            int f = s & 7, r = s >> 3;
            if (p == 1) { Pawn(l, s, f, r, caps); continue; }
            for (int i = 0; i < 8; i++)
            {
                if ((p == 3 && i % 2 == 0) || (p == 4 && i % 2 == 1)) continue;
                int dx = p == 2 ? KN[2 * i] : KG[2 * i], dy = p == 2 ? KN[2 * i + 1] : KG[2 * i + 1];
                for (int nf = f + dx, nr = r + dy; nf >= 0 && nf < 8 && nr >= 0 && nr < 8; nf += dx, nr += dy)
                {
                    int t = nr * 8 + nf, q = sq[t] * side;
                    if (q > 0) break;
                    if (q < 0 || !caps) l.Add(new ChessMove { from = s, to = t, flags = q < 0 ? 1 : 0 });
                    if (q < 0 || p == 2 || p == 6) break;   // cavallo e re fanno un passo solo
                }
            }
            if (p == 6 && !caps) Castles(l, s);
        }
    }

    private void Pawn(List<ChessMove> l, int s, int f, int r, bool caps)
    {
        int t = s + 8 * side;
        if (!caps && sq[t] == 0)
        {
            Push(l, s, t, 0);
            if (r == (side > 0 ? 1 : 6) && sq[t + 8 * side] == 0)
                l.Add(new ChessMove { from = s, to = t + 8 * side, flags = 8 });
        }
        for (int df = -1; df <= 1; df += 2)
        {
            if (f + df < 0 || f + df > 7) continue;
            if (sq[t + df] * side < 0) Push(l, s, t + df, 1);
            else if (t + df == ep) l.Add(new ChessMove { from = s, to = t + df, flags = 3 });
        }
    }

    /// <summary>Sull'ultima traversa la promozione diventa quattro mosse: D, T, A, C.</summary>
    private void Push(List<ChessMove> l, int s, int t, int flags)
    {
        if (t >> 3 != (side > 0 ? 7 : 0)) { l.Add(new ChessMove { from = s, to = t, flags = flags }); return; }
        for (int pr = 5; pr >= 2; pr--) l.Add(new ChessMove { from = s, to = t, promo = pr, flags = flags });
    }

    /// <summary>
    /// The rights guarantee king and rook are still home. The king may not leave, cross or land
    /// on an attacked square (landing is also checked by the legality filter).
    /// </summary>
    private void Castles(List<ChessMove> l, int k)
    {
        int rb = side > 0 ? 1 : 4;
        if (k != (side > 0 ? 4 : 60) || Attacked(k, -side)) return;
        if ((castle & rb) != 0 && sq[k + 1] == 0 && sq[k + 2] == 0
            && !Attacked(k + 1, -side) && !Attacked(k + 2, -side))
            l.Add(new ChessMove { from = k, to = k + 2, flags = 4 });
        if ((castle & 2 * rb) != 0 && sq[k - 1] == 0 && sq[k - 2] == 0 && sq[k - 3] == 0
            && !Attacked(k - 1, -side) && !Attacked(k - 2, -side))
            l.Add(new ChessMove { from = k, to = k - 2, flags = 4 });
    }

    /// <summary>Diritti che restano quando la casa s viene lasciata o presa (re e torri a casa).</summary>
    private static int Keep(int s) =>
        s == 0 ? 13 : s == 7 ? 14 : s == 4 ? 12 : s == 56 ? 7 : s == 63 ? 11 : s == 60 ? 3 : 15;

    public void Make(ChessMove m) => Do(m);

    /// <summary>Esegue m e rende quanto serve a Undo per tornare indietro.</summary>
    internal (int cap, int castle, int ep, int hm) Do(ChessMove m)
    {
        var u = (sq[m.to], castle, ep, halfmove);
        int p = sq[m.from];
        halfmove = m.IsCapture || Math.Abs(p) == 1 ? 0 : halfmove + 1;
        if ((m.flags & 2) != 0) sq[CapturedSq(m)] = 0;
        if ((m.flags & 4) != 0) { sq[RookTo(m)] = sq[RookFrom(m)]; sq[RookFrom(m)] = 0; }
        sq[m.to] = m.promo != 0 ? m.promo * side : p; sq[m.from] = 0;
        if (p == 6) kw = m.to; else if (p == -6) kb = m.to;
        ep = (m.flags & 8) != 0 ? (m.from + m.to) / 2 : -1;
        castle &= Keep(m.from) & Keep(m.to);
        side = -side;
        return u;
    }

    internal void Undo(ChessMove m, (int cap, int castle, int ep, int hm) u)
    {
        side = -side;
        int p = m.promo != 0 ? side : sq[m.to];
        sq[m.from] = p; sq[m.to] = u.cap;
        if ((m.flags & 2) != 0) sq[CapturedSq(m)] = -side;
        if ((m.flags & 4) != 0) { sq[RookFrom(m)] = sq[RookTo(m)]; sq[RookTo(m)] = 0; }
        if (p == 6) kw = m.from; else if (p == -6) kb = m.from;
        (castle, ep, halfmove) = (u.castle, u.ep, u.hm);
    }

    /// <summary>Mosse legali: quelle che non lasciano il proprio re sotto scacco.</summary>
    public List<ChessMove> Legal()
    {
        var l = new List<ChessMove>(); Gen(l, false);
        return l.FindAll(m => { var u = Do(m); bool ok = !InCheck(-side); Undo(m, u); return ok; });
    }

    private static string Name(int s) => $"{"abcdefgh"[s & 7]}{(s >> 3) + 1}";

    /// <summary>Notazione algebrica italiana di m, da chiamare prima di Make (es. "Cxf3+", "e8=D#").</summary>
    public string Notation(ChessMove m)
    {
        int p = Math.Abs(sq[m.from]);
        string s = "";
        if ((m.flags & 4) != 0) s = m.to > m.from ? "0-0" : "0-0-0";
        else if (p == 1) s = m.IsCapture ? "abcdefgh"[m.from & 7] + "x" : "";
        else
        {
            // Altri pezzi uguali che arrivano nella stessa casa: colonna, se basta, poi traversa.
            bool amb = false, file = false, rank = false;
            foreach (var o in Legal())
                if (o.to == m.to && o.from != m.from && sq[o.from] == sq[m.from])
                { amb = true; file |= (o.from & 7) == (m.from & 7); rank |= o.from >> 3 == m.from >> 3; }
            s = LETTERS[p].ToString();
            string n = Name(m.from);
            if (amb) s += !file ? n.Substring(0, 1) : !rank ? n.Substring(1) : n;
            if (m.IsCapture) s += "x";
        }
        if ((m.flags & 4) == 0) s += Name(m.to) + (m.promo != 0 ? "=" + LETTERS[m.promo] : "");
        var u = Do(m);
        if (InCheck(side)) s += Legal().Count == 0 ? "#" : "+";
        Undo(m, u);
        return s;
    }
}
