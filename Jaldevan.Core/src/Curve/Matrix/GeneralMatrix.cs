namespace Jaldevan.Core.Curve.Matrix
{
    /// <summary>A rows x columns matrix of doubles, all zero when made.</summary>
    public class GeneralMatrix
    {
        private readonly double[,] _elements;

        public GeneralMatrix(int rows, int columns)
        {
            _elements = new double[rows, columns];
        }
    }
}
