/*
 * Pairs a transformed object with its position, read when GameBoardChange.addTransformed recorded
 * it.
 */
namespace BubbleEngine
{
    public class GameBoardChangeTransformData
    {
        public readonly GameBoardObject obj;
        public readonly int pos;

        public GameBoardChangeTransformData(GameBoardObject obj, int pos)
        {
            this.obj = obj;
            this.pos = pos;
        }
    }
}
