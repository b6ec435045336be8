/*
 * Plays Italian draughts on a 64-square array, holding signed piece units, the side to move and a
 * quiet-move counter. Gen is the single source of legal moves. If any capture exists, a
 * depth-first search lists every maximal capture chain, and Filter keeps only the ones the
 * priority rules allow; otherwise it lists single diagonal steps. MakeD applies a DMove in place
 * and has no undo, so Search and Best snapshot and restore c, side and quiet around every trial
 * move. Best runs iterative-deepening negamax on a clone, under a time limit shared by all
 * iterations.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Dama italiana: le pedine muovono e catturano solo in avanti, le dame in ogni direzione; la
/// pedina non cattura la dama, la promozione conclude la mossa, la presa multipla va portata a
/// termine.
/// </summary>
public class DamaGame : BoardGame
{
    public class DMove
    {
        public int from, to;
        public bool byKing, promotes;
        public int kings;                 // quante dame vengono catturate
        public List<int> path = new List<int>(); // caselle d'atterraggio in ordine (include to)
        public List<int> caps = new List<int>(); // caselle da cui le pedine vengono tolte
        /// <summary>
        /// 99 means "no king captured"; Filter relies on it being larger than any real index.
        /// </summary>
        public int firstKing = 99;        // indice della prima cattura di dama nel cammino
    }

    private int[] c = new int[64];        // pezzi in unità: 1 pedina, 2 dama, segno = colore
    private int side = 1;
    private int quiet;

    public DamaGame()
    {
        for (int s = 0; s < 64; s++)
            if (Dark(s)) { int row = s >> 3; if (row <= 2) c[s] = 1; else if (row >= 5) c[s] = -1; }
    }

    /// <summary>
    /// Uses the opposite parity from chess, so square 0 is light here.
    /// </summary>
    private static bool Dark(int s) => ((s & 7) + (s >> 3)) % 2 == 1;

    public override string Title => "Dama";
    public override int N => 8;
    public override float Cell => 0.022f;
    public override int Side => side;
    public override int[] Cells() => (int[])c.Clone();
    public override BoardGame Clone() => new DamaGame
    { c = (int[])c.Clone(), side = side, quiet = quiet };

    private static DMove D(GMove g) => (DMove)g.data;

    private List<DMove> Gen()
    {
        var caps = new List<DMove>();
        for (int s = 0; s < 64; s++)
        {
            int p = c[s];
            // Skips empty squares and opponent pieces, because their product with side is zero or
            // negative.
            if (p * side <= 0) continue;
            Dfs(s, s, Math.Abs(p) == 2, new List<int>(), new List<int>(), caps);
        }
        // Captures are mandatory: simple moves are generated only when no chain was found.
        if (caps.Count > 0) return Filter(caps);

        var moves = new List<DMove>();
        for (int s = 0; s < 64; s++)
        {
            int p = c[s];
            if (p * side <= 0) continue;
            bool king = Math.Abs(p) == 2;
            int f = s & 7, r = s >> 3;
            for (int df = -1; df <= 1; df += 2)
                for (int dr = -1; dr <= 1; dr += 2)
                {
                    // A pawn may only step in the row direction equal to side, meaning forward.
                    if (!king && dr != side) continue;
                    int nf = f + df, nr = r + dr;
                    if (nf < 0 || nf > 7 || nr < 0 || nr > 7) continue;
                    if (c[nr * 8 + nf] != 0) continue;
                    var m = new DMove { from = s, to = nr * 8 + nf, byKing = king };
                    m.path.Add(m.to);
                    // Promotion happens on a simple step into the far row: row 7 for side 1, row 0
                    // for side -1.
                    m.promotes = !king && nr == (side > 0 ? 7 : 0);
                    moves.Add(m);
                }
        }
        return moves;
    }

    private void Dfs(int start, int cur, bool king, List<int> path, List<int> caps, List<DMove> outl)
    {
        int f = cur & 7, r = cur >> 3;
        bool cont = false;
        // A pawn that has already captured and now stands on the far row stops exploring.
        // Promotion ends the move, so the chain ends there.
        if (king || r != (side > 0 ? 7 : 0) || caps.Count == 0)
        {
            for (int df = -1; df <= 1; df += 2)
                for (int dr = -1; dr <= 1; dr += 2)
                {
                    if (!king && dr != side) continue;
                    int nf = f + df, nr = r + dr, mf = f + 2 * df, mr = r + 2 * dr;
                    if (mf < 0 || mf > 7 || mr < 0 || mr > 7) continue;
                    int mid = nr * 8 + nf, land = mr * 8 + mf;
                    int t = c[mid];
                    // Captured pieces stay in c during the search. caps.Contains therefore stops
                    // the same piece from being jumped twice, and t*side >= 0 rejects empty and
                    // friendly squares.
                    if (t * side >= 0 || caps.Contains(mid)) continue;
                    if (!king && Math.Abs(t) == 2) continue;     // la pedina non cattura le dame
                    // The moving piece is also still on its start square in c. That is why a
                    // landing on start is allowed even though the square is not empty.
                    if (c[land] != 0 && land != start) continue; // casella occupata (il ritorno allo start è lecito)
                    cont = true;
                    path.Add(land); caps.Add(mid);
                    Dfs(start, land, king, path, caps, outl);
                    // Backtracking: path and caps are shared lists, so each branch removes what it
                    // added before trying the next direction.
                    path.RemoveAt(path.Count - 1); caps.RemoveAt(caps.Count - 1);
                }
        }
        // A sequence is recorded only when no further jump exists (cont is false). Partial chains
        // are never offered, which enforces completing a multiple capture.
        if (!cont && caps.Count > 0)
        {
            var m = new DMove
            {
                from = start, to = cur, byKing = king,
                path = new List<int>(path), caps = new List<int>(caps)
            };
            for (int i = 0; i < caps.Count; i++)
                if (Math.Abs(c[caps[i]]) == 2) { m.kings++; m.firstKing = Math.Min(m.firstKing, i); }
            m.promotes = !king && (cur >> 3) == (side > 0 ? 7 : 0);
            outl.Add(m);
        }
    }

    private static List<DMove> Filter(List<DMove> l)
    {
        int max = 0; foreach (var m in l) max = Math.Max(max, m.caps.Count);
        l = l.FindAll(m => m.caps.Count == max);
        if (l.Exists(m => m.byKing)) l = l.FindAll(m => m.byKing);
        int k = 0; foreach (var m in l) k = Math.Max(k, m.kings);
        l = l.FindAll(m => m.kings == k);
        int first = 99; foreach (var m in l) first = Math.Min(first, m.firstKing);
        return l.FindAll(m => m.firstKing == first);
    }

    public override List<GMove> Legal()
    {
        var r = new List<GMove>();
        foreach (var m in Gen()) r.Add(new GMove { from = m.from, to = m.to, data = m });
        return r;
    }

    private void MakeD(DMove m)
    {
        int moving = c[m.from];
        c[m.from] = 0;
        foreach (int cap in m.caps) c[cap] = 0;
        c[m.to] = m.promotes ? 2 * side : moving;
        // Any capture or pawn move resets the quiet counter. Only non-capturing king moves
        // increase it.
        quiet = (m.caps.Count > 0 || Math.Abs(moving) == 1) ? 0 : quiet + 1;
        side = -side;
    }

    public override void Make(GMove m) => MakeD(D(m));

    public override string Notation(GMove g)
    {
        var m = D(g);
        var s = SqName(m.from, 8);
        foreach (int p in m.path) s += (m.caps.Count > 0 ? "x" : "-") + SqName(p, 8);
        return s + (m.promotes ? " (dama)" : "");
    }

    public override List<Op> Ops(GMove g)
    {
        var m = D(g);
        var list = new List<Op>();
        // A chain that loops back to its start has from == to, so no move Op is emitted, only the
        // removals.
        if (m.from != m.to) list.Add(Op.Move(m.from, m.to));
        foreach (int cap in m.caps) list.Add(Op.Remove(cap));
        if (m.promotes) list.Add(Op.Promote(m.to, 2 * side));
        return list;
    }

    public override List<int> CapturedSquares(GMove g) => new List<int>(D(g).caps);

    public override bool PromoOk(GMove g, int sq, int expected, int observed)
    {
        var m = D(g);
        return m.promotes && sq == m.to && observed == side;
    }

    public override int Result()
    {
        // The side to move with no moves at all loses, so the opponent (-side) is returned as
        // winner.
        if (Gen().Count == 0) return -side;      // chi deve muovere è bloccato
        if (quiet >= 80) return 2;               // 40 mosse senza presa né mossa di pedina
        return 0;
    }

    public override string InvalidHint()
    {
        var l = Gen();
        // After Filter, all capture chains share the same capture count and the same byKing value,
        // so l[0] stands for all of them.
        if (l.Count > 0 && l[0].caps.Count > 0)
            return $" La presa è obbligatoria: devi prendere {l[0].caps.Count} " +
                   $"pezz{(l[0].caps.Count > 1 ? "i" : "o")}" + (l[0].byKing ? ", con la dama." : ".");
        return " Le pedine muovono in diagonale in avanti di una casa.";
    }

    public override string SideName(int s) => s > 0 ? "Bianco" : "Nero";
    public override bool DarkSquare(int s) => Dark(s);
    public override string Letter(int code) => Math.Abs(code) == 2 ? "D" : "o";

    /// <summary>Valutazione dal punto di vista di chi muove (pedina = 100).</summary>
    private int Eval()
    {
        int v = 0;
        for (int s = 0; s < 64; s++)
        {
            int p = c[s]; if (p == 0) continue;
            int col = p > 0 ? 1 : -1;
            int r = s >> 3, f = s & 7;
            // A pawn gains 4 per row advanced. Example: a side 1 pawn on row 3 in file 4 scores
            // 100+12+3 = 115; a king is a flat 250 plus the centre bonus.
            int val = Math.Abs(p) == 2 ? 250 : 100 + 4 * (col > 0 ? r : 7 - r);
            if (Math.Abs(p) == 1 && r == (col > 0 ? 0 : 7)) val += 8;
            if (f >= 2 && f <= 5) val += 3;
            v += val * col;
        }
        // Multiplying by side gives the score from the mover's view, as negamax in Search expects.
        return v * side;
    }

    private int Search(int depth, int alpha, int beta, int ply, System.Diagnostics.Stopwatch sw,
                       long lim, ref bool stop)
    {
        // On timeout this returns 0 with stop set, and every caller discards that value.
        if (stop || sw.ElapsedMilliseconds > lim) { stop = true; return 0; }
        var moves = Gen();
        // Having no moves is a loss. Adding ply makes a later loss score less badly than an
        // earlier one.
        if (moves.Count == 0) return -10000 + ply;
        bool forcedChain = moves[0].caps.Count > 0;
        // At depth 0 the search keeps going while a capture is pending, so it never stops in the
        // middle of an exchange. ply > 30 caps that extension.
        if ((depth <= 0 && !forcedChain) || ply > 30) return Eval();
        foreach (var m in moves)
        {
            var sc = (int[])c.Clone(); int sSide = side, sQuiet = quiet;
            MakeD(m);
            int v = -Search(depth - 1, -beta, -alpha, ply + 1, sw, lim, ref stop);
            c = sc; side = sSide; quiet = sQuiet;
            if (stop) return 0;
            // Fail-hard cutoff: the result is clamped to beta once the opponent would avoid this
            // line.
            if (v >= beta) return beta;
            if (v > alpha) alpha = v;
        }
        return alpha;
    }

    /// <summary>0 Facile = 2 ply con rumore, 1 Medio = 6 ply, 2 Difficile = 9 ply (al massimo 3 s).</summary>
    public override GMove Best(int level, int seed)
    {
        // Searches on a clone, so the real game state is never touched even if restoring a
        // snapshot is missed.
        var sim = (DamaGame)Clone();
        int depth = new[] { 2, 6, 9 }[level];
        int noise = new[] { 60, 0, 0 }[level];
        var rnd = new System.Random(seed);
        var moves = sim.Gen();
        if (moves.Count == 0) return null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Starts from a random legal move, so a timeout during the first iteration still returns
        // something.
        var best = moves[rnd.Next(moves.Count)];
        for (int d = 1; d <= depth; d++)
        {
            bool stop = false;
            int bestVal = -100000;
            DMove bestMove = null;
            foreach (var m in moves)
            {
                var sc = (int[])sim.c.Clone(); int sSide = sim.side, sQuiet = sim.quiet;
                sim.MakeD(m);
                int v = -sim.Search(d - 1, -100000, 100000, 1, sw, 3000, ref stop)
                        + (noise > 0 ? rnd.Next(-noise, noise + 1) : rnd.Next(0, 3));
                sim.c = sc; sim.side = sSide; sim.quiet = sQuiet;
                // An iteration cut short by the 3000 ms limit is thrown away entirely; best keeps
                // the previous depth's choice.
                if (stop) break;
                if (v > bestVal) { bestVal = v; bestMove = m; }
            }
            if (stop) break;
            // The chosen move is moved to the front of the list, so the next, deeper iteration
            // evaluates it first.
            if (bestMove != null) { best = bestMove; moves.Remove(bestMove); moves.Insert(0, bestMove); }
        }
        return new GMove { from = best.from, to = best.to, data = best };
    }

    public override float RootH(int code) => Math.Abs(code) == 2 ? 0.0060f : 0.0035f;

    public override GameObject CreatePiece(int code, Transform parent, GameMaterials mats)
    {
        var go = PieceRoot(code > 0 ? "pedina bianca" : "pedina nera", parent,
                           Vector3.one * 0.016f, Vector3.zero, 0.018f);
        RebuildPiece(go, code, mats);
        return go;
    }

    /// <summary>
    /// Pedina = cilindretto basso; dama = la stessa con un tappo dorato sopra.
    /// </summary>
    public override void RebuildPiece(GameObject go, int code, GameMaterials mats)
    {
        ClearVisual(go);
        var col = code > 0 ? mats.white : mats.black;
        // Offsets every part by -RootH, so the visuals are placed relative to the root's height
        // above the board.
        float over = -RootH(code);
        bool king = Math.Abs(code) == 2;
        float hw = king ? 0.012f : 0.007f;
        Cyl(go.transform, over + 0.0035f, 0.018f, 0.007f, col);          // corpo
        if (king) Cyl(go.transform, over + 0.0095f, 0.018f, 0.005f, col); // gradino della corona
        Cyl(go.transform, over + hw + 0.0004f, 0.012f, 0.001f, col);     // faccia superiore
        if (king) Cyl(go.transform, over + hw + 0.0010f, 0.007f, 0.0014f, mats.gold);
        var bc = go.GetComponent<BoxCollider>();
        // The collider height follows hw, so a king's collider is taller than a pawn's and covers
        // its crown.
        bc.size = new Vector3(0.0165f, hw, 0.0165f); bc.center = new Vector3(0, over + hw / 2, 0);
        var g = go.GetComponent<Grabbable>();
        g.label = (king ? "dama " : "pedina ") + (code > 0 ? "bianca" : "nera");
        go.name = g.label; g.RefreshRenderers();
    }
}
