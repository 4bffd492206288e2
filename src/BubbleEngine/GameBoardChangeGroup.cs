/*
 * Holds the score of one deleted colored group, as produced by getPointsRemovedByGroups.
 */
namespace BubbleEngine
{
    public class GameBoardChangeGroup
    {
        public readonly int points;
        public GameBoardChangeGroup(int points)
        {
            this.points = points;
        }
    }
}
