/*
 * Plays tic-tac-toe with five tokens per side, placed from a reserve and never moved or captured.
 * The nine cells hold 1 for X and -1 for O; Winner checks the eight lines in LINES, and both Legal
 * and Result depend on it. Best first decides, by a seeded chance tied to the level, whether to
 * play a random move. Otherwise it scores every move with a full negamax search on a clone and
 * picks at random among the equal best.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Tris: cinque gettoni per parte in una riserva fuori dalla plancia, niente cattura.
/// </summary>
public class TrisGame : BoardGame
{
    private int[] c = new int[9];       // 1 = X, -1 = O
    private int side = 1;

    /// <summary>
    /// The eight winning lines, as cell indices: three rows, three columns and two diagonals.
    /// </summary>
    private static readonly int[,] LINES = {
        {0,1,2},{3,4,5},{6,7,8},{0,3,6},{1,4,7},{2,5,8},{0,4,8},{2,4,6}};

    public override string Title => "Tris";
    public override int N => 3;
    public override float Cell => 0.04f;
    public override int Side => side;
    public override int[] Cells() => (int[])c.Clone();
    public override BoardGame Clone() => new TrisGame { c = (int[])c.Clone(), side = side };
    public override int Reserve(int s) => 5;

    public override List<GMove> Legal()
    {
        var r = new List<GMove>();
        // Once a line is complete there are no legal moves, even if empty cells remain.
        if (Winner() != 0) return r;        // tris fatto: si aspetta solo di pulire
        for (int s = 0; s < 9; s++) if (c[s] == 0) r.Add(new GMove { to = s });
        return r;
    }

    /// <summary>
    /// No occupancy check: Legal is what guarantees m.to is empty.
    /// </summary>
    public override void Make(GMove m) { c[m.to] = side; side = -side; }
    public override string Notation(GMove m) => (side > 0 ? "X" : "O") + " in " + SqName(m.to, 3);

    /// <summary>
    /// Each move is a single Place of a token of the mover's colour, drawn from the reserve Reserve
    /// declares.
    /// </summary>
    public override List<Op> Ops(GMove m)
        => new List<Op> { Op.Place(side, m.to) };

    private int Winner()
    {
        for (int i = 0; i < 8; i++)
        {
            int v = c[LINES[i, 0]];
            if (v != 0 && v == c[LINES[i, 1]] && v == c[LINES[i, 2]]) return v;
        }
        return 0;
    }

    public override int Result()
    {
        int w = Winner();
        if (w != 0) return w;
        // With no winner, any empty cell means play goes on (0). A full board is a draw (2).
        foreach (int s in c) if (s == 0) return 0;
        return 2;
    }

    public override string ResultText(int r) =>
        r == 2 ? "Patta: nessun tris." : $"Tris! Ha vinto {SideName(r)}.";
    public override string SideName(int s) => s > 0 ? "X" : "O";
    public override bool DarkSquare(int s) => false;
    public override string Letter(int code) => code > 0 ? "X" : "O";
    public override string InvalidHint() => " Metti un solo gettone del tuo simbolo in una casella libera.";

    private int Minimax(int ply)
    {
        int w = Winner();
        // Scores are from the view of the side to move, and shorter wins count more. Example: X
        // completes a line at ply 3; the node returns 3-10 = -7 for O, which becomes +7 when
        // negated for X.
        if (w != 0) return w == side ? 10 - ply : ply - 10;   // il momento migliore prima
        int best = -100; bool any = false;
        for (int s = 0; s < 9; s++)
        {
            if (c[s] != 0) continue;
            any = true;
            // Makes the trial move in place and undoes it right after the recursive call, so c and
            // side are unchanged when the loop ends.
            c[s] = side; side = -side;
            int v = -Minimax(ply + 1);
            side = -side; c[s] = 0;
            if (v > best) best = v;
        }
        // any is false only on a full board without a winner, which is scored as a draw.
        return any ? best : 0;              // patta
    }

    /// <summary>0 Facile casuale 6 volte su 10, 1 Medio casuale 1 volta su 4, 2 Difficile: gioco perfetto.</summary>
    public override GMove Best(int level, int seed)
    {
        var sim = (TrisGame)Clone();
        var rnd = new System.Random(seed);
        var moves = sim.Legal();
        if (moves.Count == 0) return null;
        double chance = new[] { 0.6, 0.25, 0.0 }[level];
        // The random draw happens before any search. With chance 0.0, Difficile never plays
        // randomly.
        if (rnd.NextDouble() < chance) return moves[rnd.Next(moves.Count)];
        int bestVal = -100; var best = new List<GMove>();
        foreach (var m in moves)
        {
            sim.c[m.to] = sim.side; sim.side = -sim.side;
            // The root move was already made at ply 0, so its reply is searched from ply 1.
            int v = -sim.Minimax(1);
            sim.side = -sim.side; sim.c[m.to] = 0;
            if (v > bestVal) { bestVal = v; best.Clear(); }
            // Every move tied at the best score is kept, so a seeded pick among them varies the
            // play without losing strength.
            if (v == bestVal) best.Add(m);
        }
        return best[rnd.Next(best.Count)];
    }

    public override float RootH(int code) => 0.005f;

    public override GameObject CreatePiece(int code, Transform parent, GameMaterials mats)
    {
        var go = PieceRoot(code > 0 ? "gettone X" : "gettone O", parent,
                           new Vector3(0.021f, 0.010f, 0.021f), Vector3.zero, 0.024f);
        RebuildPiece(go, code, mats);
        return go;
    }

    /// <summary>X = due barrette incrociate sopra il supporto, O = anello con buco al centro.</summary>
    public override void RebuildPiece(GameObject go, int code, GameMaterials mats)
    {
        ClearVisual(go);
        var t = go.transform;
        var col = code > 0 ? mats.xMat : mats.oMat;
        Cyl(t, 0f, 0.024f, 0.010f, col);
        if (code > 0)
        {
            Part(PrimitiveType.Cube, t, new Vector3(0, 0.0055f, 0), new Vector3(0.017f, 0.0015f, 0.0035f),
                 mats.white, new Vector3(0, 45, 0));
            Part(PrimitiveType.Cube, t, new Vector3(0, 0.0055f, 0), new Vector3(0.017f, 0.0015f, 0.0035f),
                 mats.white, new Vector3(0, -45, 0));
        }
        else
        {
            Cyl(t, 0.0052f, 0.017f, 0.0012f, mats.white);   // anello
            // This smaller coloured disk sits just above the white one and covers its middle, so
            // only a white ring stays visible.
            Cyl(t, 0.0056f, 0.010f, 0.0014f, col);
        }
        go.GetComponent<Grabbable>().RefreshRenderers();
    }
}
