namespace AIFileAssistant.Core.DocumentScan
{
    /// <summary>2D <c>double</c> X/Y pair for detector internals; <see cref="ToDocPoint"/> converts to <see cref="DocPoint"/>.</summary>
    public readonly record struct Point2D(double X, double Y)
    {
        /// <summary>
        /// Copies the coordinates unchanged; the two types differ only in where they are used.
        /// </summary>
        public DocPoint ToDocPoint() => new DocPoint(X, Y);
    }
}
