/*
 * Horizontal and vertical anchors for a cell's output coordinate, each with Center = 2.
 */
namespace TorleNo
{
	public enum CellOutputXCoords 
	{
		Left = 0,
		Right = 1,
		Center = 2,
	}

	public enum CellOutputYCoords
	{
		Top = 0,
		Bottom = 1,
		Center = 2,
	}
}
