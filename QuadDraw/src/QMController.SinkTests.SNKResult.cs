using System.Windows.Forms;
using System.IO.Ports;
using System.Management;
using Newtonsoft.Json;

namespace QuadDraw
{
    public static partial class QMController
    {
        
    }
}
