/*
 * Gives each player its own GameBoard built from the given GameBoardMeta and forwards swaps,
 * commits and listener registration to it. GamePlayerInternal adds initPlayer, which reaches the
 * board through getBoard.
 */
using System;
using System.Collections.Generic;

namespace BubbleEngine
{
	public abstract class GamePlayer
	{
		private readonly GameBoard board;

		protected GamePlayer(GameBoardMeta boardMeta)
		{
			board = new GameBoard(boardMeta);
		}

		public GameBoardObject[] getBoardObjects()
		{
			return board.getBoardObjects();
		}

		/// <summary>
		/// Typed as object, so subclasses must cast the result back to GameBoard, as board() below
		/// does.
		/// </summary>
		protected object getBoard()
		{
			return board;
		}

		/// <summary>
		/// Casts both positions to byte, which keeps only their low 8 bits; success and mustCommit
		/// come straight from GameBoard.changePos.
		/// </summary>
		public void changePos(GameBoardObject currentObj, GameBoardObject replaceObj, out bool success, out bool mustCommit)
		{
			board.changePos((byte)currentObj.getPos(), (byte)replaceObj.getPos(), out success, out mustCommit);
		}

		public void changePos(byte currentPos, byte replacePos, out bool success, out bool mustCommit)
		{
			board.changePos(currentPos, replacePos, out success, out mustCommit);
		}

		public void commitChanges(Action<GameBoardChangeSet> cb)
		{
			board.commitChanges(cb);
		}

		public void commitEmptyMove()
		{
			board.commitEmptyMove();
		}

		public void setOnGameBoardChangedListener(Action<GameBoardChangeSet> changedListener)
		{
			board.setOnGameBoardChangedListener(changedListener);
		}

		public void setOnMovesListener(Action<List<byte>> movesListener)
		{
			board.setOnMovesListener(movesListener);
		}
	}

	class GamePlayerInternal : GamePlayer
	{
		public GamePlayerInternal(GameBoardMeta boardMeta) : base(boardMeta)
		{
		}

		public void initPlayer(Action cb)
		{
			board().initBoard(cb);
		}

		private GameBoard board()
		{
			return (GameBoard)getBoard();
		}
	}
}
