using System;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using System.ComponentModel;

using IXVEVO.Desktop.Utility;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus
{
    /// <summary>
    /// Job Completion handler for the DesktopJobManager
    /// </summary>
    public class JobCompletionHandler
    {
        private readonly IJobConfiguration _jobConfig;
        public JobCompletionHandler(IJobConfiguration jobConfig)
        {
            Validator.ThrowIfNull(jobConfig, "jobConfig");
            _jobConfig = jobConfig;
        }

        /// <summary>
        /// Trigger any specified job completion agents
        /// </summary>
        public void ProcessJobCompleteAgents()
        {
            // Get the set of JobCompleteAgents configured for this Job
            IniConfigFile jobCfg = new IniConfigFile(_jobConfig.JobConfigFile, "Config");
            // This holds section names separated by ';'. Each named section holds AgentType_t and
            // Agent_t.
            string jobCompleteAgents = jobCfg.ReadValue("JobCompleteAgents_t");

            if (!string.IsNullOrEmpty(jobCompleteAgents))
            {
                string[] agents = jobCompleteAgents.Split(";".ToCharArray());
                string agentType = string.Empty;
                string agentCommand = string.Empty;

                // Loop through all the configured job complete agents, if any
                foreach (string agentSection in agents)
                {
                    agentType = jobCfg.ReadValue(agentSection, "AgentType_t");
                    agentCommand = jobCfg.ReadValue(agentSection, "Agent_t");

                    try
                    {
                        // Agent types other than the two constants, including an empty one, are
                        // ignored.
                        switch (agentType)
                        {
                            case JobCompleteAgentConstants.BROWSER_URL:
                                LauchBrowserForJobComplete(
                                    agentCommand,
                                    JobCompleteAgentConstants.REUSE_BROWSER_VALUE == jobCfg.ReadValue(agentSection, "UrlResuseBrowser_i"));
                                break;

                            case JobCompleteAgentConstants.EXECUTABLE:
                                ExecuteJobCompleteCommandLine(agentCommand);
                                break;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // QUIETLY: If the agent value is malformed - skip it.
                    }
                }
            }
        }

        #region Virtual Methods

        /// <summary>
        /// Handle an command line executable job complete agent request
        /// </summary>
        /// <param name="agentPath">command line path</param>
        protected virtual void ExecuteJobCompleteCommandLine(string agentPath)
        {
            Validator.ThrowIfNullOrEmpty(agentPath, "agentPath");
            // Splits at the first space after ".exe". Example: "C:\Tools\Run.exe /q x" has ".exe"
            // at 12 and a space at 16, so the file is "C:\Tools\Run.exe" and the arguments are "
            // /q x", keeping the leading space. Without ".exe", the search starts at 0.
            var parameterStart = agentPath.ToLower(CultureInfo.CurrentCulture).IndexOf(".exe");
            parameterStart = agentPath.IndexOf(' ', parameterStart > 0 ? parameterStart : 0);

            if (parameterStart >= 0)
            {
                StartAgentProcess(agentPath.Substring(0, parameterStart), agentPath.Substring(parameterStart));
            }
            else
            {
                StartAgentProcess(agentPath);
            }
        }

        /// <summary>
        /// Handle a browser URL job complete agent request
        /// </summary>
        /// <param name="agentUrl">URL for the job complete browser agent</param>
        /// <param name="reuseBrowser">flag to specify that the model should reuse the default window to launch the URL in</param>
        protected virtual void LauchBrowserForJobComplete(string agentUrl, bool reuseBrowser)
        {
            Validator.ThrowIfNullOrEmpty(agentUrl, "agentUrl");

            // Read the default browser configured on this machine (if not reusing the previously launched browser)
            string defaultBrowser = reuseBrowser ? null : GetDefaultBrowser();

            // Launch the agent in the default browser
            if (!string.IsNullOrEmpty(defaultBrowser))
            {
                StartAgentProcess(defaultBrowser, agentUrl);
            }
            else
            {
                StartAgentProcess(agentUrl);
            }
        }

        /// <summary>
        /// Fetch the path location for the default browser configured on this machine.
        /// </summary>
        /// <returns>The path to the default browser executable</returns>
        protected virtual string GetDefaultBrowser()
        {
            string browserPath = null;
            RegistryKey subKey = null;

            try
            {
                subKey = Registry.ClassesRoot.OpenSubKey("HTTP\\shell\\open\\command", false);

                // A key without a default value names no browser
                object command = subKey?.GetValue(null);
                if (command != null)
                {
                    // Quotes are removed and the text is lower-cased, then cut after the last
                    // "exe". Example: "\"c:\apps\web.exe\" -- \"%1\"" becomes "c:\apps\web.exe --
                    // %1", then "c:\apps\web.exe".
                    browserPath = command.ToString().ToLower(CultureInfo.CurrentCulture).Replace("\"", "");

                    if (!browserPath.EndsWith("exe"))
                    {
                        var bpIndexOfEXE = browserPath.LastIndexOf("exe", StringComparison.CurrentCulture);
                        browserPath = browserPath.Substring(0, bpIndexOfEXE + "exe".Length);
                    }
                }
            }
            catch (ArgumentNullException)
            {
                browserPath = null;
            }
            finally
            {
                subKey?.Close();
            }

            return browserPath;
        }
        
        #endregion

        #region Protected Methods
        /// <summary>
        /// Method to start a process with an optional parameter argument list
        /// </summary>
        /// <param name="command">Process path</param>
        /// <param name="parameters">Optional parameter argument list</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected virtual Process StartAgentProcess(string command, string parameters = null)
        {
            Process process = null;
            try
            {
                // Returns null when nothing started, including when Process.Start hands the
                // request to an existing process.
                process = parameters == null ? Process.Start(command) : Process.Start(command, parameters);
            }
            catch (InvalidOperationException)
            {
                // QUIETLY: nothing started
            }
            catch (Win32Exception)
            {
                // QUIETLY: nothing started
            }
            catch (System.IO.FileNotFoundException)
            {
                // QUIETLY: nothing started
            }

            return process;
        }

        #endregion

    }
}
