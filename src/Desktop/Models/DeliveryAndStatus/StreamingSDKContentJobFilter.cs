/*
 * Runs a content job through a native streaming SDK plug-in. On the first data chunk it loads the
 * DLL named in the filter properties, calls its init export with a managed callback, and then
 * pushes each chunk into the SDK through the job callback that export returns. The SDK hands
 * output back through the static SDKStreamingCallback, which uses a GCHandle token to find this
 * filter and writes the bytes synchronously to the output stream. The driver token, the cancel and
 * close exports and the handles are shared state, and Dispose closes the stream before it frees
 * the library.
 */
namespace IXVEVO.Desktop.Models.DeliveryAndStatus
{
    using System;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;
    using IXVEVO.Models.DeliveryAndStatus;
    using IXVEVO.Models.DeliveryAndStatus.Events;
    using IXVEVO.Models.DeliveryAndStatus.Filter;
    using IXVEVO.Models.Core;
    using IXVEVO.Models.Events;
    using IXVEVO.Models.Events.Interfaces;
    using IXVEVO.Models.Properties;
    using IXVEVO.Models.Properties.Interfaces;
    using IXVEVO.Models.Cancellation;
    using IXVEVO.Models.Cancellation.Interfaces;
    using IXVEVO.Models.DeliveryAndStatus.Interfaces;
    using IXVEVO.Models.Streams;
    using IXVEVO.Models.Streams.Interfaces;
    using IXVEVO.Desktop.Utility;

    public class StreamingSDKContentJobFilter : ContentJobFilter, IDisposable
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
        public StreamingSDKContentJobFilter(IJobConfiguration jobConfig, IPropertyBag filterProperties, uint jobId)
            : base(jobConfig, 20480)
        {
            _filterProperties = filterProperties;
            _jobId = jobId;
            // GCHandle.Alloc without a handle type gives a Normal handle, which keeps the base
            // Buffer reachable but does not pin it; it is released in Dispose.
            _bufferHandle = GCHandle.Alloc(Buffer);

            /* Many filters change the mimetype */
            string mimeType = _filterProperties.GetValue("MimeType_t") as string;
            // An empty or missing MimeType_t leaves the base class's MimeType unchanged; a set
            // value also becomes the output type that converter filters pass to
            // SetJobConversionTypes.
            if (!String.IsNullOrEmpty(mimeType))
            {
                MimeType = mimeType;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed after cleanup so it does not run Dispose(false) a second
            // time; the _disposed flag would also stop a repeat.
            GC.SuppressFinalize(this);
        }

        public override bool Execute(StateOperation operation)
        {
            // Pause and cancel both ask the SDK to stop streaming through its optional
            // CancelStreaming export before the base class applies the state change; other
            // operations go straight to the base.
            switch (operation)
            {
                case StateOperation.PauseJob:
                case StateOperation.CancelJob:
                    {
                        CancelJobStreamer();
                        break;
                    }
            }

            return base.Execute(operation);
        }

        ~StreamingSDKContentJobFilter()
        {
            Dispose(false);
        }

        /// <summary>
        /// The disposing flag is not consulted: the finalizer and Dispose run the same unmanaged
        /// cleanup, and _disposed turns a second call into a no-op, which is why _drvTokPtr is not
        /// reset after FreeHGlobal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Closing comes first because the close export lives in the SDK DLL and takes the
                // driver token, and both must stay valid until FreeLibrary at the end.
                CloseJobStreamer();

                if (_callbackHandle.IsAllocated)
                    _callbackHandle.Free();

                if (_bufferHandle.IsAllocated)
                    _bufferHandle.Free();

                if (_drvTokPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(_drvTokPtr);


                // This handle backs the token the SDK passes to SDKStreamingCallback; once it is
                // freed, that token no longer resolves to this filter.
                if (_thisHandle.IsAllocated)
                    _thisHandle.Free();

                if (_sdkDll != IntPtr.Zero)
                {
                    NativeMethods.FreeLibrary(_sdkDll);
                    _sdkDll = IntPtr.Zero;
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// The blocking native call runs on a thread-pool thread via Task.Run. Each chunk goes
        /// through Initialize, which does its work only on the first call, while later calls just
        /// return the stored outcome. ReadDone is handed to the SDK as its end-of-job flag. The
        /// result is true only when the SDK callback returns true and the token is not cancelled;
        /// an initialization failure or an exception gives false.
        /// </summary>
        protected override async Task<bool> ProcessDataAsync(IDataWriteStream write, byte[] buffer, int count, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(write, "write");

            return await Task.Run<bool>(() =>
            {
                bool doMore = false;

                if (Initialize(write, cancelToken))
                {
                    try
                    {

                        doMore = _jobCallback(_driverToken, buffer, (uint)count, ReadDone) && !WasCancelled(cancelToken);
                        NotifyOnNext(new ContentJobFilterStateEvent(this, State = FilterState.Processing, (uint)count));
                    }
                    catch (Exception ex)
                    {
                        // Errors are reported rather than thrown, so the task completes with false
                        // instead of faulting.
                        NotifyOnError(ex);
                    }
                }
                return doMore;
            });
        }

        /// <summary>
        /// _initialized has three states: null means never attempted, false means attempted and
        /// failed, and true means the job callback is ready. It is set to false before the attempt,
        /// so a failed load or a missing export is not retried on later chunks, and Value never
        /// reads null at the end.
        /// </summary>
        protected bool Initialize(IDataWriteStream write, ICancelToken cancelToken)
        {
            /* check if we have run before - only perform once. If we have retry count sill do the same operation */
            if (!_initialized.HasValue)
            {
                _initialized = false; /*we have run once  */
                try
                {
                    SDKContentJobFilterPropertyBag sdkProps = (SDKContentJobFilterPropertyBag)_filterProperties;

                    /* Load our SDK filter plugin DLL */
                    _sdkDll = NativeMethods.LoadLibrary(sdkProps.FilterDll);
                    NativeMethods.GetLastError();
                    if (_sdkDll != IntPtr.Zero)
                    {
                        /* Now find the export function to intitialize the job streaming */
                        IntPtr initFunction = NativeMethods.GetProcAddress(_sdkDll, sdkProps.FilterExport);

                        // If the DLL loads but the init export is missing, the result stays false
                        // and the library stays loaded until Dispose frees it.
                        if (initFunction != IntPtr.Zero)
                        {
                            /* keep a reference to this filter so it can be called back */
                            _thisHandle = GCHandle.Alloc(this);
                            // The IntPtr form of this handle is the token the SDK later passes to
                            // SDKStreamingCallback, which casts it back to a GCHandle to reach
                            // this filter.
                            IntPtr token = (IntPtr)_thisHandle;

                            _driverToken = new IntPtr();
                            // This is an unmanaged slot the size of one pointer; the init export
                            // writes the SDK's driver token into it, and the token is read back
                            // right after that call.
                            _drvTokPtr = Marshal.AllocHGlobal(Marshal.SizeOf(_driverToken));
                            _outStream = write;
                            // The output stream and cancel token are stored on the instance
                            // because SDK callbacks arrive with only the token and must find them
                            // there.
                            _cancelToken = cancelToken;

                            try
                            {
                                IntPtr callbackPtr = InitializeStreamingCallback(_sdkDll, initFunction, _drvTokPtr, token);
                                _driverToken = (IntPtr)Marshal.PtrToStructure(_drvTokPtr, typeof(System.IntPtr));

                                // A zero callback pointer, or a cancellation during init, leaves
                                // _initialized false, so no chunk is ever sent to the SDK.
                                if (callbackPtr != IntPtr.Zero && !WasCancelled(cancelToken))
                                {
                                    /* grab a reference to the driver's callback function */
                                    _jobCallback = (StreamingJobCallback)Marshal.GetDelegateForFunctionPointer(callbackPtr, typeof(StreamingJobCallback));
                                    _initialized = true; /* we've been initialized  */

                                    InitializeSDKJob(sdkProps);
                                }
                            }
                            catch (Exception e)
                            {
                                // On failure the SDK is asked to cancel, which does nothing if the
                                // cancel export or the driver token is missing, and both done
                                // flags are cleared.
                                NotifyOnError(e);
                                CancelJobStreamer();
                                WriteDone = false;
                                ReadDone = false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    NotifyOnError(ex);
                }
            }
            return _initialized.Value;
        }

        /// <summary>
        /// Both conditions must hold: the export is looked up in InitializeStreamingCallback and
        /// the token is set by Initialize, so before initialization this does nothing. The bool
        /// result from CancelStreaming is ignored.
        /// </summary>
        protected void CancelJobStreamer()
        {
            if (_cancelStreamingFunction != IntPtr.Zero && _driverToken != IntPtr.Zero)
            {
                CancelStreaming cancelStreaming =
                    (CancelStreaming)Marshal.GetDelegateForFunctionPointer(_cancelStreamingFunction, typeof(CancelStreaming));
                cancelStreaming.Invoke(_driverToken);
            }
        }

        /// <summary>
        /// Called from Dispose, with the same guards as CancelJobStreamer.
        /// </summary>
        protected void CloseJobStreamer()
        {
            if (_closeStreamingFunction != IntPtr.Zero && _driverToken != IntPtr.Zero)
            {
                CloseStreaming closeStreaming =
                    (CloseStreaming)Marshal.GetDelegateForFunctionPointer(_closeStreamingFunction, typeof(CloseStreaming));
                closeStreaming.Invoke(_driverToken);
            }
        }

        /// <summary>
        /// This is the entry point the SDK calls with output data. It is static so the delegate
        /// holds no instance, and the streamToken is the IntPtr of _thisHandle, cast back to a
        /// GCHandle to find the filter. If the target is not a filter it returns false. If anything
        /// throws it also returns false, and the exception is reported on the filter instead of
        /// passing into native code.
        /// </summary>
        protected static bool SDKStreamingCallback(IntPtr streamToken, IntPtr jobData, uint bytes, bool endOfJob)
        {
            bool doMore = false;
            StreamingSDKContentJobFilter filter = null;

            try
            {
                GCHandle handle = (GCHandle)streamToken;
                filter = handle.Target as StreamingSDKContentJobFilter;
                if (null != filter)
                {
                    doMore = filter.ProcessBytesFromCallback(jobData, bytes, endOfJob);
                }
            }
            catch (Exception ex)
            {
                if (null != filter)
                {
                    filter.NotifyOnError(ex);
                }
            }

            return doMore;
        }

        /// <summary>
        /// Wraps SDKStreamingCallback in a delegate and stores a GCHandle to it, because native
        /// code keeps only the function pointer. The cancel and close exports are looked up here
        /// and may be zero. The init export receives the callback pointer, the filter token, the
        /// job id and the driver-token slot, and it returns the job callback pointer. Overrides
        /// such as MTIContentJobFilter do their extra setup first and then call this.
        /// </summary>
        protected virtual IntPtr InitializeStreamingCallback(IntPtr sdkDll, IntPtr initFunction, IntPtr driverTokenPtr, IntPtr token)
        {
            /* get a function reference from our SDK to our callback for them to stream data to us */
            SDKStreamCallBack callBack = new SDKStreamCallBack(SDKStreamingCallback);
            _callbackHandle = GCHandle.Alloc(callBack);
            IntPtr callbackToken = Marshal.GetFunctionPointerForDelegate(callBack);

            /* call to initializing the job to be stream */
            InitJobStreaming initFunc = (InitJobStreaming)Marshal.GetDelegateForFunctionPointer(initFunction, typeof(InitJobStreaming));

            _cancelStreamingFunction = NativeMethods.GetProcAddress(sdkDll, CANCEL_STREAMING_EXPORT);

            _closeStreamingFunction = NativeMethods.GetProcAddress(sdkDll, CLOSE_STREAMING_EXPORT);

            return initFunc.Invoke(callbackToken, token, _jobId, driverTokenPtr);
        }
        
        /// <summary>
        /// Copies one block of SDK output into managed memory and writes it to _outStream, waiting
        /// for the write to finish. It returns false once cancelled and true at end of job;
        /// otherwise it returns whether to continue.
        /// </summary>
        protected bool ProcessBytesFromCallback(IntPtr jobData, uint bytes, bool endOfJob)
        {
            bool doMore = false;

            if (!WasCancelled(_cancelToken))
            {
                try
                {
                    if (bytes > 0)
                    {
                        /* check if we need a new buffer - if the block from the callback is bigger then anything we've seen */
                        if (_callbackBuffer == null || _callbackBuffer.Length < (int)bytes)
                        {
                            _callbackBuffer = new byte[bytes];
                        }

                        /* copy to our callback buffer variable */
                        Marshal.Copy(jobData, _callbackBuffer, 0, (int)bytes);

                        // Bytes are counted before the write finishes, so the total includes a
                        // block whose write then fails.
                        TotalBytesWritten += bytes;
                        NotifyOnNext(new ContentJobFilterStateEvent(this, State = FilterState.ReadComplete, bytes));

                        /* write these bytes - this blocks */
                        _outStream.WriteAsync(_callbackBuffer, (int)bytes, _cancelToken).Wait();
                    }

                    // A final callback with zero bytes and endOfJob set still completes the job.
                    WriteDone = endOfJob;

                    if (WriteDone)
                    {
                        /* let the output stream know that our write is complete */
                        _outStream.WriteDone();
                        doMore = true;

                        NotifyOnNext(new ContentJobFilterStateEvent(this, State = FilterState.WriteComplete, TotalBytesWritten));
                    }
                    else
                    {
                        /* tell them to keep going */
                        doMore = !WasCancelled(_cancelToken);
                    }
                }
                catch (AggregateException aggregateException)
                {
                    // The inner exception is reported, the SDK is asked to cancel, and doMore
                    // stays false.
                    NotifyOnError(aggregateException.InnerException);
                    CancelJobStreamer();
                    WriteDone = false;
                }
                catch (Exception ex)
                {
                    NotifyOnError(ex);
                    CancelJobStreamer();
                    WriteDone = false;
                }
            }
            return doMore;
        }

        /// <summary>
        /// Applies optional per-job settings through SDK exports, each invoked only when its
        /// property value is present and its export exists. Converter filters get the input type
        /// from InputMimeType_t and the output type from MimeType. An ArgumentException from any
        /// step skips the steps after it, and other exceptions reach the caller.
        /// </summary>
        protected virtual void InitializeSDKJob(SDKContentJobFilterPropertyBag sdkProps)
        {
            try
            {
                if (sdkProps.FilterType == "SDKConverter")
                {
                    string inMimeType = sdkProps.GetValue("InputMimeType_t") as string;
                    IntPtr conversionTypesExport = NativeMethods.GetProcAddress(_sdkDll, SET_JOB_CONVERSION_TYPES_EXPORT);
                    if (conversionTypesExport != IntPtr.Zero && inMimeType != null)
                    {
                        SetJobConversionTypes setConversionTypes =
                            (SetJobConversionTypes)Marshal.GetDelegateForFunctionPointer(conversionTypesExport, typeof(SetJobConversionTypes));
                        setConversionTypes.Invoke(_driverToken, inMimeType, MimeType);
                    }
                }

                string printTicket = sdkProps.GetValue("OverridePrintTicket_t") as string;
                if (printTicket != null)
                {
                    IntPtr printTicketExport = NativeMethods.GetProcAddress(_sdkDll,SET_JOB_PRINT_TICKET_EXPORT);
                    if (printTicketExport != IntPtr.Zero)
                    {
                        SetJobPrintTicket setPrintTicket =
                            (SetJobPrintTicket)Marshal.GetDelegateForFunctionPointer(printTicketExport, typeof(SetJobPrintTicket));
                        setPrintTicket.Invoke(_driverToken, printTicket);
                    }
                }
                
                string accountingTicket = sdkProps.GetValue("JobInfoXmlFileName_t") as string;
                if (accountingTicket != null)
                {
                    IntPtr accountingExport = NativeMethods.GetProcAddress(_sdkDll, SET_JOB_ACCOUNTING_TICKET_EXPORT);
                    if (accountingExport != IntPtr.Zero)
                    {
                        SetJobAccountingTicket setAccountingTicket =
                        (SetJobAccountingTicket)Marshal.GetDelegateForFunctionPointer(accountingExport, typeof(SetJobAccountingTicket));
                        setAccountingTicket.Invoke(_driverToken, accountingTicket);
                    }
                }
            }
            catch (ArgumentException)
            {
                //Ignore the optional exports
            }
        }

        /// <summary>
        /// This is the signature of the pointer returned by the init export; the managed byte array
        /// goes to the SDK together with its length in bytes and the end-of-job flag.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool StreamingJobCallback(IntPtr streamToken, byte[] data, uint bytes, bool endOfJob);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr InitJobStreaming(
            IntPtr callbackPtr,
            IntPtr callbackToken,
            uint jobId,
            IntPtr token);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool CancelStreaming(IntPtr streamToken);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CloseStreaming(IntPtr streamToken);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetJobConversionTypes(
            IntPtr streamToken,
            [MarshalAs(UnmanagedType.LPWStr)] String inMimeType,
            [MarshalAs(UnmanagedType.LPWStr)] String outMimeType);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetJobPrintTicket(
            IntPtr streamToken,
            [MarshalAs(UnmanagedType.LPWStr)] String printTicketFile);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SetJobAccountingTicket(
            IntPtr streamToken,
            [MarshalAs(UnmanagedType.LPWStr)] String jobInfoTicketFile);

        /// <summary>
        /// These are the names of exports looked up with GetProcAddress; a missing one yields zero
        /// and its step is skipped.
        /// </summary>
        protected const string CANCEL_STREAMING_EXPORT = "CancelStreaming";
        protected const string CLOSE_STREAMING_EXPORT = "CloseStreaming";
        protected const string SET_JOB_CONVERSION_TYPES_EXPORT = "SetJobConversionTypes";
        protected const string SET_JOB_PRINT_TICKET_EXPORT = "SetJobPrintTicket";
        protected const string SET_JOB_ACCOUNTING_TICKET_EXPORT = "SetJobAccountingTicket";

        protected IPropertyBag _filterProperties;
        private IntPtr _cancelStreamingFunction;
        protected uint _jobId;
        protected ICancelToken _cancelToken;
        protected byte[] _callbackBuffer;
        /// <summary>
        /// The SDK's handle for this job, read from _drvTokPtr after init and passed to every SDK
        /// call; while it is zero, cancel and close are skipped.
        /// </summary>
        private IntPtr _driverToken;
        private IntPtr _sdkDll;
        private IntPtr _drvTokPtr;
        private GCHandle _thisHandle;
        /// <summary>
        /// Set only when initialization succeeds; it wraps the job callback pointer returned by the
        /// init export.
        /// </summary>
        protected StreamingJobCallback _jobCallback;
        private bool? _initialized;
        protected IDataWriteStream _outStream;
        private GCHandle _bufferHandle;  // hold a handle since we use the same one over and over
        private bool _disposed;
        private IntPtr _closeStreamingFunction;
        private GCHandle _callbackHandle;
    }
}
