/*
 * Checks the board engine's rules for swaps, deletes, falls, scoring and reshuffles on boards
 * built by hand. Make turns letter rows into a GameBoard by writing its private cell array and
 * calling its private setPositions through reflection. Swap and Commit wrap changePos and
 * commitChanges, and Commit waits with Frames.Until for the callback before reading anything, as
 * the initBoard and initEngine calls do. Positions are row * 7 + column, with row 0 the last
 * string, so every board here is seven wide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BubbleEngine;
using NativeComm.util;
using Xunit;

namespace Game.Tests
{
    /// <summary>The board engine's rules, on boards laid out cell by cell (top row first).</summary>
    public class EngineTests
    {
        // No run and no move: every colour differs from its neighbours two ways.
        static readonly string[] NoMoves = { "YWRGBYW", "GBYWRGB", "WRGBYWR", "BYWRGBY", "RGBYWRG" };
        // As NoMoves, with one move: swapping row 0's cells 2 and 3 makes R R R.
        static readonly string[] OneMove = { "YWRGBYW", "GBYWRGB", "WRGBYWR", "BYWRGBY", "RRGRWRG" };

        /// <summary>
        /// Runs once, before the first test of this class touches the engine, so
        /// ThreadBehaviour.init(null) comes before any board below.
        /// </summary>
        static EngineTests()
        {
            ThreadBehaviour.init(null);
        }

        static GameBoard Make(params string[] rowsTopDown)
        {
            int rows = rowsTopDown.Length, cols = rowsTopDown[0].Length;
            var board = new GameBoard(new GameBoardMeta(7, rows, cols));
            var cells = new GameBoardObjectInternal[rows * cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    // Strings come top first, but row 0 is the bottom. With five strings, r = 0
                    // reads rowsTopDown[4], so OneMove's row 0 is "RRGRWRG".
                    char ch = rowsTopDown[rows - 1 - r][c];
                    // The type is the letter's index in "RGBYWF" (R gives 0, F gives 5), cast
                    // straight to the enum. A letter outside that string gives -1.
                    var type = (GameBoardObjectType)"RGBYWF".IndexOf(char.ToUpper(ch));
                    cells[r * cols + c] = new GameBoardObjectInternal(board, type, r * cols + c);
                    // A lower-case letter is a special of power 1.
                    if (char.IsLower(ch)) cells[r * cols + c].setPower(1);
                }
            // The field board and the method setPositions are found by name, so renaming either
            // fails only at run time, with a NullReferenceException on the missing member.
            typeof(GameBoard).GetField("board", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(board, cells);
            typeof(GameBoard).GetMethod("setPositions", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(board, null);
            return board;
        }

        /// <summary>
        /// Assumes seven columns, the width of every board here: Pos(1, 3) is 10.
        /// </summary>
        static int Pos(int row, int col) { return row * 7 + col; }

        static (bool ok, bool mustCommit) Swap(GameBoard b, int r1, int c1, int r2, int c2)
        {
            b.changePos((byte)Pos(r1, c1), (byte)Pos(r2, c2), out bool ok, out bool must);
            return (ok, must);
        }

        /// <summary>
        /// The change set may arrive frames later through the callback, so this loops with
        /// Frames.Until until set is assigned.
        /// </summary>
        static List<GameBoardChange> Commit(GameBoard b)
        {
            GameBoardChangeSet set = null;
            b.commitChanges(s => set = s);
            Frames.Until(() => set != null);
            return set.getChanges();
        }

        static GameBoardObjectType[] Types(GameBoardObject[] objs)
        {
            return objs.Select(o => o.type).ToArray();
        }

        /// <summary>
        /// Takes the seed with 5 rows and 7 columns, and returns player 0's cell types once
        /// initEngine has called back.
        /// </summary>
        static GameBoardObjectType[] StartedBoard(int seed)
        {
            var em = new EngineManager(new GameBoardMeta(seed, 5, 7), 1);
            bool done = false;
            em.initEngine(() => done = true);
            Frames.Until(() => done);
            return Types(em.getPlayer(0).getBoardObjects());
        }

        [Fact]
        public void OneSeedBuildsOneBoardAndAnotherSeedAnother()
        {
            Assert.Equal(StartedBoard(-12345), StartedBoard(-12345));
            Assert.NotEqual(StartedBoard(-12345), StartedBoard(12345));
        }

        [Fact]
        public void SwapWithoutRunIsUndoneAndSwapWithRunIsKeptAndHighlighted()
        {
            var b = Make(OneMove);
            var before = Types(b.getBoardObjects());
            // Swapping row 0's cells 5 and 6 gives R R G R W G R, which makes no run in the row or
            // in either column, so the swap is refused and the board is unchanged.
            Assert.False(Swap(b, 0, 5, 0, 6).ok);
            Assert.Equal(before, Types(b.getBoardObjects()));

            // Swapping cells 2 and 3 makes R R R at 0 to 2. The swap is kept without a forced
            // commit, and only those three cells are highlighted, not the green now at 3.
            var (ok, mustCommit) = Swap(b, 0, 2, 0, 3);
            Assert.True(ok);
            Assert.False(mustCommit);
            var objs = b.getBoardObjects();
            Assert.Equal(GameBoardObjectType.Red, objs[Pos(0, 2)].type);
            Assert.True(objs[Pos(0, 0)].isHighlighted() && objs[Pos(0, 1)].isHighlighted() && objs[Pos(0, 2)].isHighlighted());
            Assert.False(objs[Pos(0, 3)].isHighlighted());
        }

        [Fact]
        public void SwapsThatAreNotNeighboursOrStartOnFilledThrow()
        {
            var b = Make("YWRGBYW", "GBYWRGB", "WRGBYWR", "BYWRGBY", "FGBYWRG");
            // Assert.Throws<Exception> demands exactly Exception, not a subclass. The three cases
            // are cells two apart, a diagonal pair, and a swap that starts on the F at position 0.
            Assert.Throws<Exception>(() => Swap(b, 0, 2, 0, 4));
            Assert.Throws<Exception>(() => Swap(b, 0, 2, 1, 3));
            Assert.Throws<Exception>(() => Swap(b, 0, 0, 0, 1));
        }

        [Fact]
        public void SecondSwapWithoutRunMustBeCommitted()
        {
            var b = Make(OneMove);
            Swap(b, 0, 2, 0, 3);
            // Swapping Y and W in the top row makes no run. After the first kept swap, it is still
            // accepted but with mustCommit set, and then both another swap and commitEmptyMove
            // throw.
            var (ok, mustCommit) = Swap(b, 4, 0, 4, 1);
            Assert.True(ok);
            Assert.True(mustCommit);
            Assert.Throws<Exception>(() => Swap(b, 4, 3, 4, 4));
            Assert.Throws<Exception>(() => b.commitEmptyMove());
        }

        [Fact]
        public void RunsInRowsAndColumnsAreDeletedAndTheColumnsFallAndRefill()
        {
            var row = Make(OneMove);
            Swap(row, 0, 2, 0, 3);
            var changes = Commit(row);
            // The delete covers 0, 1 and 2. Each of those columns then drops its four upper cells
            // one row (oldPos = newPos + 7, 3 × 4 = 12 moves), and new cells, marked by a negative
            // oldPos, fill 28 to 30.
            Assert.Equal(GameBoardChange.GameBoardChangeType.Delete, changes[0].type);
            Assert.Equal(new[] { 0, 1, 2 }, changes[0].getDeleted().Select(o => o.getPos()).OrderBy(p => p));
            var moved = changes[1].getMoved();
            Assert.Equal(GameBoardChange.GameBoardChangeType.Move, changes[1].type);
            Assert.Equal(12, moved.Count(m => m.oldPos == m.newPos + 7));
            Assert.Equal(new[] { 28, 29, 30 }, moved.Where(m => m.oldPos < 0).Select(m => m.newPos).OrderBy(p => p));

            var column = Make("YWRGBYW", "GBYWRGB", "WRGBYWR", "RYWRGBY", "RGBYWRG");
            // Swapping row 2's W and R completes R R R up column 0. Rows 3 and 4 of that column
            // fall three rows (21 to 0, 28 to 7), and new cells fill 14, 21 and 28.
            Assert.True(Swap(column, 2, 0, 2, 1).ok);
            changes = Commit(column);
            Assert.Equal(new[] { 0, 7, 14 }, changes[0].getDeleted().Select(o => o.getPos()).OrderBy(p => p));
            moved = changes[1].getMoved();
            Assert.Equal(new[] { 0, 7 }, moved.Where(m => m.oldPos == m.newPos + 21).Select(m => m.newPos).OrderBy(p => p));
            Assert.Equal(new[] { 14, 21, 28 }, moved.Where(m => m.oldPos < 0).Select(m => m.newPos).OrderBy(p => p));
        }

        [Fact]
        public void GroupOfMoreThanSixLeavesSpecialOfPowerAtMostTwo()
        {
            // Row 1 holds seven reds and column 0 three more above it: one group of ten.
            var b = Make("RWRGBYW", "RBYWRGB", "RYGBYWR", "RRRRRRR", "BBYBWRG");
            // The swap turns row 0 into B B B Y, a blue run of three, while the ten reds are
            // already joined. Assert.Single shows that only the red group leaves a special, and
            // its cell is not among the deleted.
            Assert.True(Swap(b, 0, 2, 0, 3).ok);
            var delete = Commit(b)[0];
            var powered = Assert.Single(delete.getPowered());
            Assert.Equal(2, powered.obj.getPower());
            Assert.Equal(GameBoardObjectType.Red, powered.obj.type);
            Assert.DoesNotContain(delete.getDeleted(), o => o.getPos() == powered.pos);
        }

        [Fact]
        public void TriggeredSpecialTransformsItsArms()
        {
            var b = Make("YWRGBYW", "GBYWRGB", "WRGBYWR", "BYRRGBY", "RRGrWRG");
            // Swapping (0, 2) with (1, 2) lines up R R R r in row 0, which triggers the special at
            // Pos(0, 3). The expected arms are that cell and its neighbours to the left, to the
            // right and above; row 0 has none below.
            Assert.True(Swap(b, 0, 2, 1, 2).ok);
            var changes = Commit(b);
            var transform = changes.First(c => c.type == GameBoardChange.GameBoardChangeType.Transform);
            var arms = transform.getTransformed().Select(t => t.pos).OrderBy(p => p).ToArray();
            Assert.Equal(new[] { Pos(0, 2), Pos(0, 3), Pos(0, 4), Pos(1, 3) }, arms);
            Assert.All(transform.getTransformed(), t => Assert.Equal(GameBoardObjectType.Red, t.obj.type));
        }

        [Fact]
        public void FilledCellBesideRunIsCleared()
        {
            var b = Make("YWRGBYW", "GBYWRGB", "WRGBYWR", "BFWRGBY", "RRGRWRG");
            // The swap makes R R R at cells 0 to 2, and the F at Pos(1, 1) sits directly above
            // cell 1 of that run.
            Swap(b, 0, 2, 0, 3);
            var deleted = Commit(b)[0].getDeleted();
            Assert.Contains(deleted, o => o.getPos() == Pos(1, 1) && o.type == GameBoardObjectType.Filled);
        }

        [Fact]
        public void PointsAreTheSquareOfEachGroupWithBonusForSeveralAndWhiteGoesToThePlayer()
        {
            var one = Make(OneMove);
            Swap(one, 0, 2, 0, 3);
            var delete = Commit(one)[0];
            // A single group of three scores 3 × 3 = 9 and adds nothing to the player.
            Assert.Equal(new[] { 9 }, delete.getPointsRemovedByGroups().Select(g => g.points));
            Assert.Equal(0, delete.getPointsAdded());

            // A red run made by the swap, a blue and a white run already there.
            var three = Make("YWRGBYW", "GBYWRGB", "WWWBYGR", "BBBRGBY", "RRGRWRG");
            Swap(three, 0, 2, 0, 3);
            delete = Commit(three)[0];
            // Red and blue score 11 each, that is 9 plus 2 for clearing more than one group. The
            // white run is not among the scored groups but adds 4 to the player.
            Assert.Equal(new[] { 11, 11 }, delete.getPointsRemovedByGroups().Select(g => g.points));
            Assert.Equal(4, delete.getPointsAdded());
        }

        [Fact]
        public void BoardWithoutMovesOrWithAReadyRunIsReshuffled()
        {
            var b = Make(NoMoves);
            var before = Types(b.getBoardObjects());
            // LegalSwap finds no move on NoMoves. After initBoard the layout differs, yet it holds
            // the same types when both are sorted, and a legal swap exists.
            Assert.Null(TheGame.LegalSwap(b.getBoardObjects(), 5, 7));
            bool done = false;
            b.initBoard(() => done = true);
            Frames.Until(() => done);
            var after = b.getBoardObjects();
            Assert.NotEqual(before, Types(after));
            Assert.Equal(before.OrderBy(t => t), Types(after).OrderBy(t => t));
            Assert.NotNull(TheGame.LegalSwap(after, 5, 7));

            // A red pair in row 0 whose second cell starts a red column of three: a ready-made run.
            var run = Make("YWRGBYW", "GBYWRGB", "WRGBYWR", "BRWRGBY", "RRBYWRG");
            before = Types(run.getBoardObjects());
            done = false;
            run.initBoard(() => done = true);
            Frames.Until(() => done);
            // Column 1's bottom three cells are already R R R, so initBoard must change the
            // layout.
            Assert.NotEqual(before, Types(run.getBoardObjects()));
        }

        [Fact]
        public void MovesListenerGetsTheSwappedPositions()
        {
            var b = Make(OneMove);
            List<byte> moves = null;
            // The listener copies the list it receives, so later changes by the engine cannot
            // alter what is checked. The expected 2 and 3 are Pos(0, 2) and Pos(0, 3).
            b.setOnMovesListener(m => moves = new List<byte>(m));
            Swap(b, 0, 2, 0, 3);
            Commit(b);
            Assert.Equal(new byte[] { 2, 3 }, moves);
        }
    }
}
