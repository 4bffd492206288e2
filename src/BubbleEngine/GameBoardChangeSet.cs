/*
 * Ordered collection of GameBoardChange entries. getChanges returns the live list itself, so
 * callers see later additions and can modify it.
 */
using System.Collections.Generic;

namespace BubbleEngine
{
    public class GameBoardChangeSet
    {
        private List<GameBoardChange> changes;

        public GameBoardChangeSet()
        {
            changes = new List<GameBoardChange>();
        }

        public void addChange(GameBoardChange c)
        {
            changes.Add(c);
        }

        public List<GameBoardChange> getChanges()
        {
            return changes;
        }
    }
}
