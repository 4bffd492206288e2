/*
 * Kinds of board object: five colours and a Filled value.
 */
namespace BubbleEngine
{
	public enum GameBoardObjectType
	{
		Red,
		Green,
		Blue,
		Yellow,
		White,
		Filled
	}
}
