namespace ObviZo.Core
{
    // The fox's move. Deliberately modest: she takes any five first, blocks
    // the player's five, and otherwise weighs her own shapes against the
    // player's and keeps to the middle.
    public static class GomokuAi
    {
        public static (int x, int y)? Pick(GomokuBoard board, Random rng)
        {
            // Returns null when the board is finished or full, so callers must handle no move.
            if (board.GameOver) return null;

            // Starts below any real score so the first empty point always becomes the best.
            var best = int.MinValue;
            var bestPoints = new List<(int x, int y)>();
            var center = GomokuBoard.Size / 2;
            for (var y = 0; y < GomokuBoard.Size; y++)
                for (var x = 0; x < GomokuBoard.Size; x++)
                {
                    if (board.At(x, y) != GomokuSide.None) continue;
                    var score = Evaluate(board, x, y);
                    // A gentle pull to the middle breaks ties and keeps her off
                    // the edge.
                    var dist = Math.Abs(x - center) + Math.Abs(y - center);
                    // The bonus runs from 10 at the centre down to 0 ten or more steps away; it
                    // only matters between points whose Evaluate scores are close.
                    score += Math.Max(0, 10 - dist);
                    if (score > best)
                    {
                        best = score;
                        bestPoints.Clear();
                        bestPoints.Add((x, y));
                    }
                    else if (score == best)
                    {
                        bestPoints.Add((x, y));
                    }
                }

            if (bestPoints.Count == 0) return null;
            // Picks uniformly among the tied best points, so equal positions vary from game to
            // game.
            return bestPoints[rng.Next(bestPoints.Count)];
        }

        // Raw strength of one point to the fox: a five of her own, a five of
        // the player's to block, and otherwise her shapes and the player's.
        public static int Evaluate(GomokuBoard board, int x, int y)
        {
            var ownLen = LineLen(board, x, y, GomokuSide.Fox);
            // Winning outranks everything, including blocking, since 1,000,000 beats 100,000 plus
            // any centre bonus.
            if (ownLen >= 5) return 1_000_000;
            var yourLen = LineLen(board, x, y, GomokuSide.Player);
            if (yourLen >= 5) return 100_000;
            var ownShape = Shape(board, x, y, GomokuSide.Fox);
            var yourShape = Shape(board, x, y, GomokuSide.Player);
            // The player's shapes weigh 11 against her 10, so at equal shape she leans to
            // blocking.
            return ownShape * 10 + yourShape * 11;
        }

        public static int LineLen(GomokuBoard board, int x, int y, GomokuSide who)
        {
            // The stone alone counts as 1; the result caps at 9 because each Ray looks at most
            // four steps.
            var best = 1;
            ReadOnlySpan<(int dx, int dy)> dirs = [(1, 0), (0, 1), (1, 1), (1, -1)];
            foreach (var (dx, dy) in dirs)
            {
                // Scores the point as if the stone were already there: the two rays plus the point
                // itself.
                var run = 1 + Ray(board, x, y, dx, dy, who) + Ray(board, x, y, -dx, -dy, who);
                if (run > best) best = run;
            }
            return best;
        }

        static int Shape(GomokuBoard board, int x, int y, GomokuSide who)
        {
            var score = 0;
            ReadOnlySpan<(int dx, int dy)> dirs = [(1, 0), (0, 1), (1, 1), (1, -1)];
            foreach (var (dx, dy) in dirs)
            {
                var run = Ray(board, x, y, dx, dy, who);
                var other = Ray(board, x, y, -dx, -dy, who);
                var len = 1 + run + other;
                // An end counts open only if the square straight past the run is empty and on the
                // board; gaps further along are not seen.
                var openEnds = (Open(board, x, y, dx, dy, run) ? 1 : 0)
                             + (Open(board, x, y, -dx, -dy, other) ? 1 : 0);
                score += Pattern(len, openEnds);
            }
            return score;
        }

        static int Pattern(int len, int opens)
        {
            // A five found here scores on both sides' shapes; Evaluate has already returned on any
            // five, so this matters only to direct callers.
            if (len >= 5) return 50_000;
            if (len == 4 && opens >= 1) return 8_000;   // 活四 or 冲四: forcing
            if (len == 4) return 1_500;                 // 眠四: one block away
            if (len == 3 && opens == 2) return 1_200;   // 活三: makes 四 next, forcing
            if (len == 3 && opens == 1) return 180;
            if (len == 2 && opens == 2) return 70;
            if (len == 2 && opens == 1) return 12;
            if (len == 1 && opens == 2) return 6;
            return 0;
        }

        // A 活三 on this point: exactly three in a row along some direction,
        // open at both ends.
        public static bool HasOpenThree(GomokuBoard board, int x, int y, GomokuSide who)
        {
            ReadOnlySpan<(int dx, int dy)> dirs = [(1, 0), (0, 1), (1, 1), (1, -1)];
            foreach (var (dx, dy) in dirs)
            {
                var run = Ray(board, x, y, dx, dy, who);
                var other = Ray(board, x, y, -dx, -dy, who);
                if (1 + run + other != 3) continue;
                var opens = (Open(board, x, y, dx, dy, run) ? 1 : 0)
                          + (Open(board, x, y, -dx, -dy, other) ? 1 : 0);
                if (opens == 2) return true;
            }
            return false;
        }

        static int Ray(GomokuBoard board, int x, int y, int dx, int dy, GomokuSide who)
        {
            var n = 0;
            // Four steps suffice, since four neighbours plus the stone already make five.
            for (var i = 1; i <= 4; i++)
            {
                var xx = x + dx * i;
                var yy = y + dy * i;
                if (!GomokuBoard.InRange(xx, yy) || board.At(xx, yy) != who) break;
                n++;
            }
            return n;
        }

        // The square just past an unbroken run is the open end: empty, so a
        // stone there can still build.
        static bool Open(GomokuBoard board, int x, int y, int dx, int dy, int run)
        {
            var xx = x + dx * (run + 1);
            var yy = y + dy * (run + 1);
            return GomokuBoard.InRange(xx, yy) && board.At(xx, yy) == GomokuSide.None;
        }
    }
}
