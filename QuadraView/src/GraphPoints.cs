using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuadraView
{
    /// <summary>
    /// Flag QuadDraw saves with each reading: "" (None), "warning" or "fail".
    /// </summary>
    public enum PointMessage { None, Warning, Failure }

    /// <summary>
    /// One saved graph: the four ports of one QuadraMAX as QuadDraw's LogWatchData writes them,
    /// a JSON object {"points_between":us, "num_points":n, "port1":[...], ..., "port4":[...]}.
    /// Each port is an array of points [OGVoltage, FVoltage, VMessage] or, where current was
    /// captured, [OGVoltage, FVoltage, VMessage, Current, IMessage]; a port without capture is [].
    /// </summary>
    public class GraphPoints
    {
        public class Point
        {
            public double OGVoltage;
            public double? FVoltage;
            public double? Current;
            public PointMessage VMessage;
            // Null when the point has no current reading.
            public PointMessage? IMessage;
        }

        /// <summary>Microseconds between two samples.</summary>
        public double PointsBetween;
        /// <summary>Samples of ports 1 to 4, in time order.</summary>
        public List<Point>[] Ports = new List<Point>[4];

        public static GraphPoints FromJson(string json)
        {
            JObject graph = JObject.Parse(json);
            GraphPoints result = new GraphPoints();
            result.PointsBetween = (double)graph["points_between"];
            for (int port = 0; port < 4; port++)
            {
                result.Ports[port] = new List<Point>();
                JArray points = graph["port" + (port + 1)] as JArray;
                if (points == null) continue;
                foreach (JArray p in points)
                {
                    Point point = new Point()
                    {
                        OGVoltage = (double)p[0],
                        FVoltage = (double)p[1],
                        VMessage = ToMessage((string)p[2])
                    };
                    if (p.Count > 4)
                    {
                        point.Current = (double)p[3];
                        point.IMessage = ToMessage((string)p[4]);
                    }
                    result.Ports[port].Add(point);
                }
            }
            return result;
        }

        private static PointMessage ToMessage(string message)
        {
            return message == "fail" ? PointMessage.Failure : message == "warning" ? PointMessage.Warning : PointMessage.None;
        }
    }
}
