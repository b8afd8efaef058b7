using System;
using System.Collections.Generic;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Desktop.Models.DeliveryAndStatus.MTI;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Properties;
using IXVEVO.Models.Core;
using IXVEVO.Desktop.Utility;
using System.IO;

namespace IXVEVO.Desktop.Models.DeliveryAndStatus
{  
    /// <summary>
    /// This class is responsible for creating/populating 
    /// all filters for the desktop platform printer
    /// </summary>
    public class DesktopContentJobFilterFactory : ContentJobFilterFactory
    {
        /// <summary>
        /// Counts jobs with filters built so far; each job's filters get the same number, starting
        /// at 1.
        /// </summary>
        protected uint _jobCount;

        /// <summary>
        /// Constructor
        /// </summary>
        public DesktopContentJobFilterFactory()
        {
            _jobCount = 0;
        }

        /// <summary>
        /// Populates a list of IContentJobFilter objects from the passed in
        /// printer configuration
        /// </summary>
        /// <param name="filters">List to populate; will not be null</param>
        /// <param name="jobConfig">Job configuration</param>
        /// <param name="cancelToken">Cancel token to allow for the cancellation of filter creation</param>
        /// <returns>Whether the filters were created successfully</returns>
        protected override bool PopulateFilterList(List<IContentJobFilter<IEvent>> filters, IJobConfiguration jobConfig, ICancelToken cancelToken)
        {
            bool retVal = false;
            // Null here means parsing was cancelled.
            List<PropertyBag> filterPropertyBags = GetFilterPropertBagsForJob(jobConfig, cancelToken);

            if (filterPropertyBags != null && !cancelToken.IsCancellationRequested)
            {
                // Incremented before any filter is created, so the first job gets number 1.
                _jobCount++;

                foreach (PropertyBag propBag in filterPropertyBags)
                {
                    if (cancelToken.IsCancellationRequested)
                        break;

                    IContentJobFilter<IEvent> filter = null;

                    // Each bag's FilterType_t picks the filter class; an unknown type throws
                    // instead of being skipped.
                    switch ((string)propBag["FilterType_t"])
                    {
                        case "MTI":
                            filter = new MTIContentJobFilter(jobConfig, propBag, _jobCount);
                            break;
                        case "SDKConverter":
                        case "SDK":
                            filter = new StreamingSDKContentJobFilter(jobConfig, propBag, _jobCount);
                            break;
                        case "Passthrough":
                            // Passthrough filters need only the MIME type, not the whole property
                            // bag.
                            filter = new PassthroughContentJobFilter(jobConfig, propBag.GetValue("MimeType_t") as string);
                            break;
                        default:
                            retVal = false;
                            throw new NotSupportedException("Unsupported filter type");
                    }

                    if (filter != null && !cancelToken.IsCancellationRequested)
                    {
                        retVal = true;
                        filters.Add(filter);
                    }
                }
            }

            // False when no filter was added, including when the bag list is empty, or when
            // cancelled at any point.
            return (retVal && !cancelToken.IsCancellationRequested);
        }

        /// <summary>
        /// Reads in an IPConfig-like INI file to extract out filter information and packages it up
        /// into a list of PropertyBags.
        /// </summary>
        /// <param name="jobConfig">Job configuration</param>
        /// <param name="cancelToken">Cancel token to allow for the cancellation of configuration parsing</param>
        /// <returns>Returns a list of PropertyBags if parsing succeeds.  Returns null on parsing failure.</returns>
        protected List<PropertyBag> GetFilterPropertBagsForJob(IJobConfiguration jobConfig, ICancelToken cancelToken)
        {
            List<PropertyBag> retVal = new List<PropertyBag>();
            // Keys read without a section name come from the Config section.
            var cfgFile = new IniConfigFile(jobConfig.JobConfigFile, "Config");
            // Filters_t is a semicolon-separated list of section names, e.g. "A;B" gives the
            // sections A and B in that order.
            string filters = cfgFile.ReadValue("Filters_t");

            if (!string.IsNullOrEmpty(filters))
            {
                // Order is kept, so the filter chain runs in the listed order; an empty item
                // between two semicolons is still used as a section name.
                foreach (string filter in filters.Split(";".ToCharArray()))
                {
                    if (cancelToken.IsCancellationRequested)
                        break;

                    string filterType = cfgFile.ReadValue(filter, "FilterType_t");
                    SDKContentJobFilterPropertyBag propBag = null;

                    switch (filterType)
                    {
                        case "MTI":
                            propBag = CreateMTIFilterPropertyBag(cfgFile, filter);
                            break;
                        case "SDKConverter":
                        case "SDK":
                            propBag = new SDKContentJobFilterPropertyBag();
                            PopulateSDKFilterPropertyBag(propBag, cfgFile, filter);
                            break;
                        default:
                            // An unknown or missing FilterType_t stops the whole job with an
                            // exception.
                            throw new NotSupportedException(filterType + " is not supported");
                    }

                    retVal.Add(propBag);
                }
            }
            else
            {
                // With no filter list, the job goes through unconverted if the Config section has
                // a MIME type; otherwise the list stays empty.
                PropertyBag propBag = new PropertyBag();
                if (PopulatePassthroughFilterPropertyBag(propBag, cfgFile))
                    retVal.Add(propBag);
            }

            // Returns null on cancellation even if some bags were already built.
            return !cancelToken.IsCancellationRequested ? retVal : null;
        }

        /// <summary>
        /// Creates an MTIContentJobFilterPropertyBag to define an MTI filter
        /// </summary>
        /// <param name="cfgFile">Source file to read from</param>
        /// <param name="section">Section of filter configuration file to source from</param>
        /// <returns>Returns a MTIContentJobFilterPropertyBag from the input INI file section</returns>
        protected virtual SDKContentJobFilterPropertyBag CreateMTIFilterPropertyBag(IniConfigFile cfgFile, String section)
        {
            MTIContentJobFilterPropertyBag propBag = new MTIContentJobFilterPropertyBag();
            string[] mtiKeys = new string[] { "MtiConfigFile_t",
                                              "MtiExportFunction_t",
                                              "MtiFilterDll_t",
                                              "MtiOCMDllName_t",
                                              "MtiRenderOptions_t",
                                              "MtiJobConfigExport_t",
                                              "MtiTicketFile_t",
                                            };

            foreach (string key in mtiKeys)
            {
                // Keys are stored as read, including empty values.
                propBag.Add(key, cfgFile.ReadValue(section, key));
            }

            // The MTI bag also carries all SDK and common keys, so MTI filters can read them as
            // well.
            PopulateSDKFilterPropertyBag(propBag, cfgFile, section);
            return propBag;
        }

        /// <summary>
        /// Creates an SDKContentJobFilterPropertyBag to define an SDK Converter filter
        /// </summary>
        /// <param name="bag">Uninitialized SDK content job filter property bag</param>
        /// <param name="cfgFile">Configuration file (held in a job directory)</param>
        /// <param name="section">Filter section within the configuration file</param>
        protected virtual void PopulateSDKFilterPropertyBag(SDKContentJobFilterPropertyBag bag, IniConfigFile cfgFile, string section)
        {
            string[] sdkFilterKeys = new string[]
            {
                "FilterDll_t",
                "FilterExport_t",
                "FilterType_t",
                "MimeType_t",
                "InputMimeType_t",
            };

            foreach (string key in sdkFilterKeys)
            {
                string value = cfgFile.ReadValue(section, key);
                // A DLL name with no directory separator is treated as relative to the home
                // directory; e.g. "f.dll" becomes HomeDirectory + "f.dll".
                if (key == "FilterDll_t" && value.IndexOf(System.IO.Path.DirectorySeparatorChar) < 0)
                    value = AppSettings.HomeDirectory + value;
                bag.Add(key, value);
            }

            string[] commonKeys = new string[]
            {
                "DefaultPrintTicket_t",
                "OverridePrintTicket_t",
                "JobInfoXmlFileName_t",
            };
            foreach (string key in commonKeys)
            {
                // These keys are shared by every filter, so they are read from the Config section
                // rather than from the filter's own section.
                string value = cfgFile.ReadValue("Config", key);
                bag.Add(key, value);
            }
        }

        /// <summary>
        /// Creates a PassthroughContentJobFilterPropertyBag based upon the 
        /// attributes located in a job configuration file's [Config] section
        /// </summary>
        /// <param name="cfgFile">The job configuration file</param>
        /// <returns>
        /// Whether a passthrough filter PropertyBag was successfully created
        /// </returns>
        protected virtual bool PopulatePassthroughFilterPropertyBag(PropertyBag bag, IniConfigFile cfgFile)
        {
            bool retVal = false;
            string mimeType = cfgFile.ReadValue("MimeType_t");

            // Without a MIME type the job gets no passthrough filter and ends up with no filters
            // at all.
            if (!string.IsNullOrEmpty(mimeType))
            {
                bag.Add("FilterType_t", "Passthrough");
                bag.Add("MimeType_t", mimeType);
                retVal = true;
            }

            return retVal;
        }
    }
}
