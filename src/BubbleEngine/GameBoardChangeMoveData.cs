/*
 * Immutable snapshot of one object's move, taken by GameBoardChange.addMoved. It holds both the
 * linear position and the row and column before and after the move.
 */
namespace BubbleEngine
{
    public class GameBoardChangeMoveData
    {
        /// <summary>
        /// A reference to the moved object, so its later state can differ from the integer values
        /// copied here.
        /// </summary>
        public readonly GameBoardObject obj;
        public readonly int oldPos;
        public readonly int newPos;
        public readonly int oldRow;
        public readonly int oldCol;
        public readonly int newRow;
        public readonly int newCol;
        public GameBoardChangeMoveData(GameBoardObject obj, int oldPos, int newPos, int oldRow, int oldCol, int newRow, int newCol)
        {
            this.obj = obj;
            this.oldPos = oldPos;
            this.newPos = newPos;
            this.oldRow = oldRow;
            this.oldCol = oldCol;
            this.newRow = newRow;
            this.newCol = newCol;
        }
    }
}
