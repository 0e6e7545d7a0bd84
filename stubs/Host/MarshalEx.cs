// Stand-in for the host program's COM helper: this machine has no COM, so no program is ever running.
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable: no running {progId} (no COM here).", MK_E_UNAVAILABLE);
        }
    }
}
