/*
 * Pairs a powered or power-activated object with the position it had when recorded.
 */
namespace BubbleEngine
{
    public class GameBoardChangePoweredData
    {
        public readonly int pos;
        public readonly GameBoardObject obj;

        public GameBoardChangePoweredData(int pos, GameBoardObject obj)
        {
            this.pos = pos;
            this.obj = obj;
        }
    }
}
