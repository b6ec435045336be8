using System;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>Avversario di scacchi: negamax alfa-beta ad approfondimento iterativo, con quiescenza.</summary>
public static class ChessAI
{
    private const int INF = 1000000, MATE = 100000;
    private static readonly int[] VAL = { 0, 100, 320, 330, 500, 900, 0 };

    /// <summary>Valutazione dal punto di vista di chi muove: materiale e piazzamento.</summary>
    private static int Eval(ChessBoard b)
    {
        int mat = 0, v = 0;
        foreach (int p in b.sq) if (Math.Abs(p) > 1) mat += VAL[Math.Abs(p)];
        bool end = mat <= 2600;           // pochi pezzi: il re va al centro
        for (int s = 0; s < 64; s++)
        {
            int p = b.sq[s]; if (p == 0) continue;
            int t = Math.Abs(p), col = p > 0 ? 1 : -1, f = s & 7;
            int r = col > 0 ? s >> 3 : 7 - (s >> 3);           // traversa vista da chi possiede il pezzo
            int c = 14 - Math.Abs(2 * f - 7) - Math.Abs(2 * r - 7); // 0 nell'angolo, 12 al centro
            int bonus = t switch
            {
                1 => (r - 1) * (end ? 12 : 5) + (f == 3 || f == 4 ? 4 * (r - 1) : 0),
                2 => 3 * c - 18,
                3 => 2 * c - 8,
                4 => r == 6 ? 15 : 0,
                5 => c / 2,
                _ => end ? 3 * c - 18 : r > 0 ? -10 * r : f <= 2 || f >= 6 ? 20 : 0,
            };
            v += (VAL[t] + bonus) * col;
        }
        return v * b.side;
    }

    /// <summary>Mosse ordinate: prima le prese (vittima più preziosa, attaccante meno), poi le promozioni.</summary>
    private static ChessMove[] Order(ChessBoard b, List<ChessMove> l)
    {
        var a = l.ToArray(); var k = new int[a.Length];
        for (int i = 0; i < a.Length; i++)
        {
            var m = a[i];
            k[i] = -VAL[m.promo] - (m.IsCapture ? 10 * VAL[Math.Abs(b.sq[b.CapturedSq(m)])]
                                   + 1000 - VAL[Math.Abs(b.sq[m.from])] / 10 : 0);
        }
        Array.Sort(k, a);
        return a;
    }

    private static ChessMove[] Gen(ChessBoard b, bool caps)
    { var l = new List<ChessMove>(); b.Gen(l, caps); return Order(b, l); }

    /// <summary>Solo prese, finché la posizione non è tranquilla; chi muove può sempre fermarsi.</summary>
    private static int Quiesce(ChessBoard b, int alpha, int beta, Stopwatch sw, long lim, ref bool stop)
    {
        if (stop || sw.ElapsedMilliseconds > lim) { stop = true; return 0; }
        int stand = Eval(b);
        if (stand >= beta) return beta;
        if (stand > alpha) alpha = stand;
        foreach (var m in Gen(b, true))
        {
            var u = b.Do(m);
            if (b.InCheck(-b.side)) { b.Undo(m, u); continue; }   // lascia il re sotto scacco
            int v = -Quiesce(b, -beta, -alpha, sw, lim, ref stop);
            b.Undo(m, u);
            if (stop) return 0;
            if (v >= beta) return beta;
            if (v > alpha) alpha = v;
        }
        return alpha;
    }

    private static int Search(ChessBoard b, int depth, int alpha, int beta, int ply, Stopwatch sw,
                              long lim, ref bool stop)
    {
        if (stop || sw.ElapsedMilliseconds > lim) { stop = true; return 0; }
        if (depth <= 0) return Quiesce(b, alpha, beta, sw, lim, ref stop);
        if (b.halfmove >= 100) return 0;
        bool any = false;
        foreach (var m in Gen(b, false))
        {
            var u = b.Do(m);
            if (b.InCheck(-b.side)) { b.Undo(m, u); continue; }
            any = true;
            int v = -Search(b, depth - 1, -beta, -alpha, ply + 1, sw, lim, ref stop);
            b.Undo(m, u);
            if (stop) return 0;
            if (v >= beta) return beta;
            if (v > alpha) alpha = v;
        }
        // Senza mosse: matto (prima arriva, peggio è per chi lo subisce) o stallo.
        if (!any) return b.InCheck(b.side) ? -MATE + ply : 0;
        return alpha;
    }

    /// <summary>
    /// Best move within depth plies and ms milliseconds, or null with no legal move. Root scores
    /// get ±noise (or 0–2 to break ties); b itself is never touched, the search runs on a clone.
    /// </summary>
    public static ChessMove Best(ChessBoard b, int depth, int ms, int noise, int seed)
    {
        var sim = b.Clone();
        var rnd = new Random(seed);
        var moves = Order(sim, sim.Legal());
        if (moves.Length == 0) return null;
        var sw = Stopwatch.StartNew();
        var best = moves[0];
        int hi = noise > 0 ? noise : 2;
        for (int d = 1; d <= depth; d++)
        {
            bool stop = false;
            int bestVal = -INF, bi = -1;
            for (int i = 0; i < moves.Length; i++)
            {
                // A move can only win if its raw score beats bestVal − hi, so the window starts
                // there: a fail-low answer, even with the top noise, stays below bestVal.
                int a = bestVal == -INF ? -INF : bestVal - hi - 1;
                var u = sim.Do(moves[i]);
                int v = -Search(sim, d - 1, -INF, -a, 1, sw, ms, ref stop)
                        + (noise > 0 ? rnd.Next(-noise, noise + 1) : rnd.Next(0, 3));
                sim.Undo(moves[i], u);
                if (stop) break;
                if (v > bestVal) { bestVal = v; bi = i; }
            }
            // Un'iterazione interrotta non vale: resta la migliore dell'ultima completa.
            if (stop) break;
            best = moves[bi];
            Array.Copy(moves, 0, moves, 1, bi); moves[0] = best;
        }
        return best;
    }
}
