namespace QuadraView
{
    /// <summary>
    /// Smoothing algorithms of SmoothData.
    /// </summary>
    public enum Smoother { LowPass50, LowPass30, WMA10, WMA5, MovingArray3, MovingArray5, MovingArray7, MovingArray9 }

    /// <summary>
    /// A window of the graph: X in sample indices, Y in volts and Y2 in amps (null without
    /// current). Used for the whole graph, the zoomed view and the cursor selection.
    /// </summary>
    public class Dimensions
    {
        public double X_min, X_max, Y_min, Y_max;
        public double? Y2_min, Y2_max;
    }

    /// <summary>
    /// Axes chosen for zoom (X time, Y volts), kept while measure mode is on.
    /// </summary>
    public static class Zoom_State
    {
        public static bool X = true;
        public static bool Y = true;

        /// <summary>Zooms both axes.</summary>
        public static void Set()
        {
            X = true;
            Y = true;
        }
    }
}
