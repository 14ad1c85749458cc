using Basics;
using ClipperLib;
using MIConvexHull;
using ModestRCustomControls.BasicControls;
using ModestRLib.ScientificData;
using ModestRLib.UI.CommonControls.ProgressHandling;
using ModestRLib.XPointD;
using System.Windows.Forms;

namespace ModestRLib.VIF
{
    class CErrorStop
    {
        public volatile bool Value = false;
    }
}
