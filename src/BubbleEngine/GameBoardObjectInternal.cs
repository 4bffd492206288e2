/*
 * Board-side subclass of GameBoardObject that adds setters for position, neighbour flags, power,
 * group and highlight, and turns current or earlier positions into row and column through the
 * owning GameBoard.
 */
namespace BubbleEngine
{
	internal class GameBoardObjectInternal : GameBoardObject
	{
		private readonly GameBoard board;
		public bool markedForDelete;
		public bool powerWasActivated;
		public bool wasPartOfPowerActivatedGroup;
		/// <summary>
		/// Earlier position, read only by getOldRow and getOldCol; it stays 0 until something
		/// assigns it.
		/// </summary>
		public int oldPos;

		/// <summary>
		/// Takes the position and all four neighbour flags from obj, but gives the new object its
		/// own type.
		/// </summary>
		public GameBoardObjectInternal(GameBoard board, GameBoardObjectInternal obj, GameBoardObjectType type) : base(type)
		{
			this.board = board;
			setPos(obj.getPos(), obj.hasLeft(), obj.hasRight(), obj.hasUp(), obj.hasDown());
		}

		/// <summary>
		/// Sets only the position, so the neighbour flags keep whatever the base constructor gives
		/// them.
		/// </summary>
		public GameBoardObjectInternal(GameBoard board, GameBoardObjectType type, int pos) : base(type)
		{
			this.pos = pos;
			this.board = board;
		}

		protected override bool wasPowered()
		{
			return powerWasActivated;
		}

		public void activatePower()
		{
			isPowerActivated = true;
		}

		public void setPower(int p)
		{
			power = p;
		}

		public void setGroup(int group)
		{
			this.group = group;
		}

		public void setPos(int pos, bool canHasLeft, bool canHasRight, bool canHasUp, bool canHasDown)
		{
			setPos(pos);
			this.canHasDown = canHasDown;
			this.canHasUp = canHasUp;
			this.canHasLeft = canHasLeft;
			this.canHasRight = canHasRight;
		}

		public void setPos(int pos)
		{
			this.pos = pos;
		}

		public void setHighlighted(bool state)
		{
			highlighted = state;
		}

		public static int getMovableCount()
		{
			return 5;
		}

		public int getOldRow()
		{
			return board.posToRow(oldPos);
		}

		public int getOldCol()
		{
			return board.posToCol(oldPos);
		}

		public override int getRow()
		{
			return board.posToRow(pos);
		}

		public override int getCol()
		{
			return board.posToCol(pos);
		}
	}
}
