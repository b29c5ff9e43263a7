namespace ObviZo.Core
{
    // Gomoku on 15x15: five or more in a row along any line wins.
    //
    // Move choice lives in GomokuAi.
    public sealed class GomokuBoard
    {
        public const int Size = 15;

        readonly GomokuSide[] _cells = new GomokuSide[Size * Size];

        /// <summary>
        /// The player always moves first on a new board.
        /// </summary>
        public GomokuSide ToMove { get; private set; } = GomokuSide.Player;
        public GomokuSide Winner { get; private set; }
        public int Stones { get; private set; }

        /// <summary>
        /// A full board ends the game even with no winner; 225 stones fills it.
        /// </summary>
        public bool GameOver => Winner != GomokuSide.None || Stones >= Size * Size;
        public bool Draw => Winner == GomokuSide.None && Stones >= Size * Size;

        public GomokuSide At(int x, int y) => InRange(x, y) ? _cells[y * Size + x] : GomokuSide.None;

        public static bool InRange(int x, int y) => x is >= 0 and < Size && y is >= 0 and < Size;

        public bool TryPlace(int x, int y)
        {
            // A refused move leaves the board, the stone count and the turn unchanged.
            if (GameOver || !InRange(x, y) || _cells[y * Size + x] != GomokuSide.None)
                return false;

            var side = ToMove;
            _cells[y * Size + x] = side;
            Stones++;
            // Only lines through the new stone are checked, so a win is noticed only on the move
            // that makes it.
            if (HasFive(x, y, side)) Winner = side;
            // The turn passes even on a winning move; GameOver then blocks further play.
            ToMove = side == GomokuSide.Player ? GomokuSide.Fox : GomokuSide.Player;
            return true;
        }

        // Five or more of one side through the stone just laid, along any of
        // the four directions. Six in a row is a win too.
        public bool HasFive(int x, int y, GomokuSide who)
        {
            ReadOnlySpan<(int dx, int dy)> dirs = [(1, 0), (0, 1), (1, 1), (1, -1)];
            foreach (var (dx, dy) in dirs)
            {
                var run = 1 + Count(x, y, dx, dy, who) + Count(x, y, -dx, -dy, who);
                if (run >= 5) return true;
            }
            return false;
        }

        int Count(int x, int y, int dx, int dy, GomokuSide who)
        {
            var n = 0;
            // Four steps each way is enough to see five through the stone; longer runs still pass
            // run >= 5.
            for (var i = 1; i <= 4; i++)
            {
                var xx = x + dx * i;
                var yy = y + dy * i;
                if (!InRange(xx, yy) || _cells[yy * Size + xx] != who) break;
                n++;
            }
            return n;
        }
    }
}
