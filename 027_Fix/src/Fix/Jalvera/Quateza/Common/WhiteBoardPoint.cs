namespace Fix.Jalvera.Quateza.Common
{
    public class WhiteBoardPoint
    {
        /// <summary>
        ///     X-axis coordinate
        /// </summary>
        public int X { get; set; }

        /// <summary>
        ///     Y-axis coordinate
        /// </summary>
        public int Y { get; set; }


        /// <summary>
        ///     Point dump method
        /// </summary>
        /// <returns>string representation of point</returns>
        public override string ToString()
        {
            // For example, X 3 and Y -4 give "(3,-4)".
            return string.Format("({0},{1})", X, Y);
        }
    }
}
