namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// A position on a grid.
    /// </summary>
    public class Point
    {
        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }

        public int Y { get; }
    }
}
