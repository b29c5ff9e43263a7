namespace ObviZo.Core
{
    // Reads the lines through a stone just laid, in the four directions,
    // counting the unbroken same-colour run on either side of it, and names
    // what it did: a five, one short of five, an opposing four cut off, or a
    // 活三 open on both sides.
    public static class GomokuLook
    {
        static readonly Arm[] Arms =
        [
            new(1, 0, "横着"), new(0, 1, "竖着"), new(1, 1, "向右下斜着"), new(1, -1, "向右上斜着")
        ];

        // One direction of scan, with its name for the bubble.
        private readonly record struct Arm(int Dx, int Dy, string Name);

        // One line scan of the axis through a stone, as seen from its colour. "Own"
        // and "Opens" speak for the kind the stone belongs to; "OppMinus" and
        // "OppPlus" are the other kind's run in either direction along the same
        // line, read only where the stone's own run is empty on that side.
        private readonly record struct Axis(string Name, int Own, int Opens, int OppMinus, int OppPlus);

        public enum Mood { None, SheThreat, YouThreat, SheBlocked, YouBlocked }

        // The feeling a stone just put on the board: a threat when it makes a
        // four with a way left, a block when it cuts off the other colour's
        // four. None for every other move.
        public static Mood Feel(GomokuBoard board, int x, int y, GomokuSide who)
        {
            // Scan refuses unless the square already holds who's stone, so call this after the
            // stone is placed.
            if (!Scan(board, x, y, who,
                out var own, out var cut))
                return Mood.None;

            // A four with no open end is not a threat, so a dead four falls through to the block
            // check.
            if (own is { Own: >= 4 } r && r.Opens > 0)
                return who == GomokuSide.Fox ? Mood.SheThreat : Mood.YouThreat;

            if (cut != null)
                return who == GomokuSide.Fox ? Mood.SheBlocked : Mood.YouBlocked;

            return Mood.None;
        }

        // What the bubble should say for this move. The axis it holds or blocks
        // is named because it is a shared fact on the board.
        public static string? Say(GomokuBoard board, int x, int y, GomokuSide who)
        {
            if (!Scan(board, x, y, who,
                out var own, out var cut))
                return null;

            // Checks run strongest first: a five, then a four with a free end, then a cut, then an
            // open three; only one message is given.
            if (own is { Own: >= 5 } v) return $"{Who(who)}{v.Name}连上了。";
            if (own is { Own: >= 4, Opens: > 0 } u) return $"{Who(who)}{u.Name}还差一颗。";
            if (cut is { } w) return $"{Them(who)}{w.Name}差的那一头，被{Who(who)}占了。";
            if (own is { Own: 3, Opens: 2 } t) return $"{Who(who)}{t.Name}两头都空。";
            return null;
        }

        static bool Scan(GomokuBoard board, int x, int y, GomokuSide who, out Axis? own, out Axis? cut)
        {
            own = null;
            cut = null;
            // False for an empty side, an off-board point, or a point not holding who's stone.
            if (who == GomokuSide.None || !GomokuBoard.InRange(x, y) || board.At(x, y) != who)
                return false;

            foreach (var arm in Arms)
            {
                var axis = Read(board, x, y, who, arm);
                // Only runs of three or more are kept, and on ties the first arm in Arms wins, so
                // horizontal beats the others.
                if (axis.Own >= 3 && (own is not { } h || axis.Own > h.Own))
                    own = axis;

                var n = CutRank(axis);
                if (n <= 0) continue;
                // Ties keep the earlier arm here too; only a strictly longer opposing run replaces
                // it.
                if (cut is not { } c) cut = axis;
                else if (n > CutRank(c)) cut = axis;
            }

            return true;
        }

        // How much a line crossed is worth naming: only an opposing run of four
        // or more counts, and the longer of its two sides ranks it.
        static int CutRank(Axis axis)
        {
            var theirs = Math.Max(axis.OppMinus, axis.OppPlus);
            // Runs under four count as no cut, so blocking a three is never remarked on.
            return theirs < 4 ? 0 : theirs;
        }

        // One line through the stone: how long along it the stone's own run is,
        // how many of its ends are still empty, and the other colour's run
        // directly next to the stone on either side.
        static Axis Read(GomokuBoard board, int x, int y, GomokuSide who, Arm arm)
        {
            var other = who == GomokuSide.Fox ? GomokuSide.Player : GomokuSide.Fox;
            var a = Count(board, x, y, -arm.Dx, -arm.Dy, who);
            var b = Count(board, x, y, arm.Dx, arm.Dy, who);
            var opens = (Open(board, x, y, -arm.Dx, -arm.Dy, a) ? 1 : 0)
                      + (Open(board, x, y, arm.Dx, arm.Dy, b) ? 1 : 0);
            // The other colour's run is read only where the own run is zero on that side, so it
            // must touch the new stone directly.
            return new(arm.Name, 1 + a + b, opens,
                OppMinus: a == 0 ? Count(board, x, y, -arm.Dx, -arm.Dy, other) : 0,
                OppPlus: b == 0 ? Count(board, x, y, arm.Dx, arm.Dy, other) : 0);
        }

        static bool Open(GomokuBoard board, int x, int y, int dx, int dy, int ownSteps)
        {
            var xx = x + dx * (ownSteps + 1);
            var yy = y + dy * (ownSteps + 1);
            return GomokuBoard.InRange(xx, yy) && board.At(xx, yy) == GomokuSide.None;
        }

        static int Count(GomokuBoard board, int x, int y, int dx, int dy, GomokuSide side)
        {
            var n = 0;
            for (var i = 1; i <= 4; i++)
            {
                var xx = x + dx * i;
                var yy = y + dy * i;
                if (!GomokuBoard.InRange(xx, yy) || board.At(xx, yy) != side) break;
                n++;
            }
            return n;
        }

        static string Who(GomokuSide who) => who == GomokuSide.Fox ? "小满" : "你";
        static string Them(GomokuSide who) => who == GomokuSide.Fox ? "你" : "小满";
    }
}
