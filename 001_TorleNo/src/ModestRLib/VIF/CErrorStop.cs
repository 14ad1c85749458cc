/*
 * Wraps one boolean flag, volatile so every thread reads its latest write.
 */
using System.Windows.Forms;

namespace ModestRLib.VIF
{
    class CErrorStop
    {
        public volatile bool Value = false;
    }
}
