namespace Common.LinearAlgebra
{
    /// <summary>
    /// A matrix of Rows by Cols cells, indexed [row, col] from 0.
    /// </summary>
    public interface IMatrix<T>
    {
        /// <summary>
        /// A valid row is 0 to Rows-1 and a valid col is 0 to Cols-1.
        /// </summary>
        int Rows { get; }
        int Cols { get; }
        T this[int row, int col] { get; set; }
    }
}
