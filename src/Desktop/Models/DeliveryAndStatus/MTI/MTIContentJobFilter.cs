namespace IXVEVO.Desktop.Models.DeliveryAndStatus.MTI
{
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;
    using IXVEVO.Models.DeliveryAndStatus;
    using IXVEVO.Models.DeliveryAndStatus.Events;
    using IXVEVO.Models.Core;
    using IXVEVO.Models.Events;
    using IXVEVO.Models.Events.Interfaces;
    using IXVEVO.Models.Properties;
    using IXVEVO.Models.Properties.Interfaces;
    using IXVEVO.Models.Cancellation;
    using IXVEVO.Models.DeliveryAndStatus.Interfaces;
    using IXVEVO.Models.Streams;
    using IXVEVO.Models.Streams.Interfaces;
    using IXVEVO.Desktop.Utility;

    /// <summary>
    /// This is the C# interop wrapper around the MTI SDK.
    /// This class loads the SDK DLL, finds the necessary entry points to call SDK functions,
    /// provides a callback function for the SDK to call back when data is available from the SDK,
    /// and then forwards that data onto our next filter in C# in our own managed calling context.
    /// </summary> 
    public class MTIContentJobFilter : StreamingSDKContentJobFilter
    {
        /// <summary>
        /// Release SDK utility plugin passes data back to Device Access filter in fixed buffers.
        /// 
        /// The SDK "pull" model assumes that consumers can pull streamed data at their own pace.
        /// This is done by giving the SDK a fixed buffer to fill.
        /// After the ProcessDriverData() returns, the SDK will take ownership of the callback buffer to fill with more data.
        /// 
        /// This would be bad, because if our consumer writes to a file stream or blocking network stream, we want the SDK to 
        /// pause while we feed driver data that we've already gotten without it trampling on our callback.
        /// 
        /// To satisfy both models, if we made the callback data buffer the SDK pulled data from,
        /// and then made it a synchronous operation to write the data to our output stream,
        /// then we could simulate the pulling model from a linear fashion even with blocking writes.
        /// So, that's what we will do.
        /// </summary>
        public MTIContentJobFilter(IJobConfiguration jobConfig, IPropertyBag filterProperties, uint jobId) : 
            base(jobConfig, filterProperties, jobId)
        {
        }

        protected override IntPtr InitializeStreamingCallback(IntPtr sdkDll, IntPtr initFunction, IntPtr driverTokenPtr, IntPtr token)
        {   
            /* set the job config file if applicable.
             * The MTI SDK requires this before the call to the InitJobStreaming - however other SDKs may not -
             * this is controlled by whether the setJobConfigFunctionExport is found.
             * This enforces that only plug ins that require this are called.
             */
            MTIContentJobFilterPropertyBag mprops = (MTIContentJobFilterPropertyBag)_filterProperties;
            // The export name comes from the filter properties. If the plugin has no such export,
            // this step is skipped.
            IntPtr setConfigFunctionExport = NativeMethods.GetProcAddress(sdkDll, mprops.MtiSetJobConfigExport);
            if (setConfigFunctionExport != IntPtr.Zero)
            {
                SetJobConfigFile setConfigFile = (SetJobConfigFile)Marshal.GetDelegateForFunctionPointer(setConfigFunctionExport, typeof(SetJobConfigFile));
                // Receives the GCHandle token, not the driver token, because the driver token does
                // not exist until the base init call below. This must happen before that call.
                setConfigFile.Invoke(token, JobConfig.JobConfigFile);
            }

            /* call the base class to finish initializing */
            return base.InitializeStreamingCallback(sdkDll, initFunction, driverTokenPtr, token);
        }

        /* MTI Specific */
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetJobConfigFile(
            IntPtr streamToken,
            [MarshalAs(UnmanagedType.LPWStr)] String configFile);
    }
}
