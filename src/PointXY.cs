/// <summary>
/// Mutable pair of integer x and y coordinates.
/// </summary>
public class PointXY
{
	public int x;
	public int y;

	public PointXY()
	{
	}

	public PointXY(int xx, int yy)
	{
		x = xx;
		y = yy;
	}
}
