/*
 * Exposes a board cell's read-only state: its fixed type, position, match-group number, power
 * level and four per-direction movability flags. Subclasses supply the row, column and whether the
 * power has already been used.
 */
namespace BubbleEngine
{
    public abstract class GameBoardObject
    {
        public readonly GameBoardObjectType type;
        protected int pos = 0;
        protected int group = 0;
        protected int power = 0;
        protected bool canHasLeft;
        protected bool canHasRight;
        protected bool canHasUp;
        protected bool canHasDown;
        protected bool highlighted;
        protected bool isPowerActivated;

        /// <summary>
        /// Lets a subclass retire a powered object: once this returns true, isPowered and
        /// isPowerActive report false even though power stays above zero.
        /// </summary>
        protected abstract bool wasPowered();
        public abstract int getRow();
        public abstract int getCol();

        public GameBoardObject(GameBoardObjectType type)
        {
            this.type = type;
        }

        /// <summary>
        /// Requires both a usable power (above zero, not retired) and the activation flag, so an
        /// object with power 0 is never active.
        /// </summary>
        public bool isPowerActive()
        {
            return isPowered() && isPowerActivated;
        }

        public bool isPowered()
        {
            return (power > 0) && !wasPowered();
        }

        public int getPower()
        {
            return power;
        }

        public int getGroup()
        {
            return group;
        }

        public bool hasLeft()
        {
            return canHasLeft;
        }

        public bool hasRight()
        {
            return canHasRight;
        }

        public bool hasUp()
        {
            return canHasUp;
        }

        public bool hasDown()
        {
            return canHasDown;
        }

        public bool isHighlighted()
        {
            return highlighted;
        }

        public int getPos()
        {
            return pos;
        }

        /// <summary>
        /// Always false here, so no object counts as locked.
        /// </summary>
        public bool isLocked()
        {
            return false;
        }

        public bool isPlayable()
        {
            // Only the first five object types are playable bubbles
            return (int)type >= 0 && (int)type <= 4;
        }
    }
}
