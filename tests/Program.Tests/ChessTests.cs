/*
 * Checks the chess game through move names. Play replays a list by looking up each name among the
 * legal moves with Find, so every test position is reached only by legal play. Perft walks the
 * move tree on clones, and the other tests compare move names, arm operations, result codes and
 * the opponent's choice on the MIX and SCHOLAR positions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace Program.Tests
{
    /// <summary>Scacchi: regole, notazione, operazioni del braccio, esito e avversario.</summary>
    public class ChessTests
    {
        // Dopo queste mosse il bianco ha 0-0, exf6 en passant e le promozioni in c8 e d8.
        private static readonly string[] MIX =
            { "d4", "e5", "dxe5", "d6", "exd6", "Ae6", "dxc7", "Cc6", "Cf3", "a6",
              "e4", "a5", "Ac4", "Ch6", "e5", "f5" };
        private static readonly string[] SCHOLAR = { "e4", "e5", "Ac4", "Cc6", "Dh5", "Cf6" };

        /// <summary>
        /// Matching by Notation means a name that is misspelt or illegal in the position throws
        /// with that name in the message, instead of yielding null.
        /// </summary>
        private static GMove Find(ChessGame g, string n) =>
            g.Legal().Find(m => g.Notation(m) == n) ?? throw new Exception("mossa assente: " + n);

        private static ChessGame Play(params string[] moves)
        {
            var g = new ChessGame();
            foreach (var n in moves) g.Make(Find(g, n));
            return g;
        }

        private static long Perft(BoardGame g, int d)
        {
            if (d == 0) return 1;
            long n = 0;
            // Each move is made on a fresh clone, so the next sibling move starts from the
            // unchanged position; depth 0 counts the leaf as one.
            foreach (var m in g.Legal()) { var c = g.Clone(); c.Make(m); n += Perft(c, d - 1); }
            return n;
        }

        [Fact]
        public void PerftCountsMatch()
        {
            var start = new ChessGame();
            // 20, 400 and 8902 are the well-known perft counts of the chess starting position.
            Assert.Equal(new long[] { 20, 400, 8902 },
                         new[] { Perft(start, 1), Perft(start, 2), Perft(start, 3) });
            var mix = Play(MIX);
            Assert.Equal(new long[] { 52, 2180, 101879 },
                         new[] { Perft(mix, 1), Perft(mix, 2), Perft(mix, 3) });
        }

        [Fact]
        public void NotationIsItalianAlgebraic()
        {
            var g = Play(MIX);
            var names = g.Legal().ConvertAll(g.Notation);
            Assert.Contains("Axe6", names);
            Assert.Contains("0-0", names);
            Assert.Contains("exf6", names);
            Assert.Contains("cxd8=D+", names);
            Assert.Contains("c8=D", names);
            Assert.Equal("Dxf7#", Play(SCHOLAR).Notation(Find(Play(SCHOLAR), "Dxf7#")));
        }

        [Fact]
        public void OpsMoveRookRemovePassedPawnAndPromote()
        {
            var g = Play(MIX);
            // Castling gives two moves in order: the king from 4 to 6, then the rook from 7 to 5.
            Assert.Equal(new[] { Op.Move(4, 6), Op.Move(7, 5) }, g.Ops(Find(g, "0-0")));
            // Squares are numbered rank*8+file from a1=0, so exf6 removes the passed pawn on f5
            // (4*8+5=37) before moving e5 (36) to f6 (45).
            Assert.Equal(new[] { Op.Remove(37), Op.Move(36, 45) }, g.Ops(Find(g, "exf6")));
            // The promotion code follows the name: =D gives 5 and =T gives 4, and on a capture the
            // Remove comes first.
            Assert.Equal(new[] { Op.Move(50, 58), Op.Promote(58, 5) }, g.Ops(Find(g, "c8=D")));
            Assert.Equal(new[] { Op.Remove(59), Op.Move(50, 59), Op.Promote(59, 4) }, g.Ops(Find(g, "cxd8=T+")));
        }

        [Fact]
        public void ResultSeesMateStalemateAndBareKings()
        {
            // Result codes used here are 0 while play goes on, 1 after mate, and 2 for both
            // stalemate and bare kings.
            Assert.Equal(0, new ChessGame().Result());
            Assert.Equal(1, Play(new List<string>(SCHOLAR) { "Dxf7#" }.ToArray()).Result());
            // Lo stallo più breve noto (Loyd): il nero non ha mosse e non è sotto scacco.
            Assert.Equal(2, Play("e3", "a5", "Dh5", "Ta6", "Dxa5", "h5", "h4", "Tah6", "Dxc7", "f6",
                                 "Dxd7+", "Rf7", "Dxb7", "Dd3", "Dxb8", "Dh7", "Dxc8", "Rg6", "De6").Result());
            // Solo i due re: la scacchiera privata si raggiunge per riflessione.
            var g = new ChessGame();
            var f = typeof(ChessGame).GetField("b", BindingFlags.NonPublic | BindingFlags.Instance);
            var b = (ChessBoard)f.GetValue(g);
            // Math.Abs keeps the code-6 piece of either sign and clears every other square.
            for (int s = 0; s < 64; s++) if (Math.Abs(b.sq[s]) != 6) b.sq[s] = 0;
            Assert.Equal(2, g.Result());
        }

        [Fact]
        public void BestFindsMateInOneAtEveryLevel()
        {
            var g = Play(SCHOLAR);
            // Cells is read before and after the search to show that Best leaves the position
            // unchanged at every level; each level gets its own second argument (42, 43, 44).
            var before = g.Cells();
            // Anche il livello facile, col suo rumore di ±90, non rinuncia al matto.
            foreach (int level in new[] { 0, 1, 2 }) Assert.Equal("Dxf7#", g.Notation(g.Best(level, 42 + level)));
            Assert.Equal(before, g.Cells());
        }
    }
}
