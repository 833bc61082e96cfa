/*
 * Immutable 2D point with value equality, plus component-wise addition and subtraction and uniform
 * scaling, for corner arithmetic.
 */
namespace AIFileAssistant.Core.DocumentScan
{
    /// <summary>2D point used by the detector.</summary>
    public readonly record struct DocPoint(double X, double Y)
    {
        public static DocPoint operator +(DocPoint a, DocPoint b) => new(a.X + b.X, a.Y + b.Y);
        public static DocPoint operator -(DocPoint a, DocPoint b) => new(a.X - b.X, a.Y - b.Y);
        /// <summary>
        /// Only point-times-scalar is defined, so writing the scalar first will not compile.
        /// </summary>
        public static DocPoint operator *(DocPoint a, double scale) => new(a.X * scale, a.Y * scale);
    }
}
