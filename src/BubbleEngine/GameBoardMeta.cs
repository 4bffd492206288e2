/*
 * Fixed board parameters (seed, row count and column count) plus a growing list of filled
 * positions.
 */
using System.Collections.Generic;

namespace BubbleEngine
{
    public class GameBoardMeta
    {
        public readonly int seed;
        public readonly int rows;
        public readonly int cols;

        public readonly List<int> filled = new List<int>();
    
        public GameBoardMeta(int seed, int rows, int cols)
        {
            this.seed = seed;
            this.rows = rows;
            this.cols = cols;
        }

        /// <summary>
        /// Positions are appended as given, so duplicates are kept.
        /// </summary>
        public void setFilledAtPos(int pos)
        {
            filled.Add(pos);
        }
    }
}
