using System;
using System.Runtime.InteropServices;

namespace IXVEVO.Desktop.Models.DeliveryAndStatus
{
    /// <summary>
    /// A filter plug-in's call back with converted bytes; endOfJob marks the last call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate bool SDKStreamCallBack(IntPtr streamToken, IntPtr jobData, uint bytes, bool endOfJob);
}
