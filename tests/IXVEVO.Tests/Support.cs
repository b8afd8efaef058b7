using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// A temporary folder with helpers to write job INIs and packages into it.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixvevo-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>Writes a job INI with its content into the folder; returns the INI's path.</summary>
        public string WriteJob(string folder, string name, byte[] content, params string[] configLines)
        {
            string contentFolder = Path + folder + "/";
            Directory.CreateDirectory(contentFolder);
            File.WriteAllBytes(contentFolder + name + ".bin", content);
            string ini = contentFolder + name + ".ini";
            var lines = new List<string>
            {
                "[Config]", "Name_t=" + name, "Uuid_t=" + Guid.NewGuid(), "ContentFolder_t=" + contentFolder,
                "SourceFileName_t=" + name + ".bin", "PageCount_i=1"
            };
            lines.AddRange(configLines);
            File.WriteAllLines(ini, lines);
            return ini;
        }

        /// <summary>Writes a package of the job INIs.</summary>
        public void WritePackage(string path, bool complete, params string[] jobInis)
        {
            var lines = new List<string> { "[Package]", "Uuid_t=" + Guid.NewGuid(), "Name_t=package" };
            if (jobInis.Length > 0)
            {
                lines.Add("JobNames_t=" + string.Join(";", jobInis.Select((ini, i) => "Job" + i)));
            }
            if (complete)
            {
                lines.Add("PackageComplete_t=1");
            }
            lines.AddRange(jobInis.SelectMany((ini, i) => new[] { "[Job" + i + "]", "JobConfig_t=" + ini }));
            File.WriteAllLines(path + ".tmp", lines);
            File.Copy(path + ".tmp", path, true);
            File.Delete(path + ".tmp");
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// The start (IXVEVO.Host.exe) run under Mono on a jobs folder, with a registry of its own in the work folder.
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        private readonly Process _process;

        /// <summary>The start's folder, where its native libraries and stand-ins lie (the tests' own folder).</summary>
        public static readonly string ProgramFolder = Path.GetDirectoryName(typeof(HostProcess).Assembly.Location) + "/";

        /// <summary>Runs the action with the folder given as the current folder.</summary>
        public static void InFolder(string folder, Action action)
        {
            string current = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                action();
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        /// <summary>
        /// Writes a value into the registry of the start run in the work folder (Mono keeps HKCU
        /// under HOME and HKCR in MONO_REGISTRY_PATH); a key is "HKCU/..." or "HKCR/...".
        /// </summary>
        public static void WriteRegistry(string workFolder, string key, string name, string type, string value)
        {
            string folder = workFolder + (key.StartsWith("HKCU/") ? "home/.mono/registry/CurrentUser/" : "machine/ClassesRoot/") + key.Substring(5).ToLowerInvariant() + "/";
            Directory.CreateDirectory(folder);
            string values = File.Exists(folder + "values.xml") ? File.ReadAllText(folder + "values.xml").Replace("</values>", "") : "<values>";
            File.WriteAllText(folder + "values.xml", values + "<value name=\"" + name + "\" type=\"" + type + "\">" +
                                                     System.Security.SecurityElement.Escape(value) + "</value></values>");
        }

        /// <param name="registryValues">"key\name=value" DWORD values set under HKCU\Software\IXVEVO\IXVEVO Print Settings</param>
        public HostProcess(string jobsFolder, string workFolder, params string[] registryValues)
            : this(false, jobsFolder, workFolder, registryValues)
        {
        }

        /// <param name="inTerminal">runs the start in a terminal (through script), where Ctrl+C can be pressed</param>
        public HostProcess(bool inTerminal, string jobsFolder, string workFolder, params string[] registryValues)
        {
            foreach (string[] value in registryValues.Select(v => v.Split('\\', '=')))
            {
                WriteRegistry(workFolder, "HKCU/Software/IXVEVO/IXVEVO Print Settings/" + value[0], value[1], "int", value[2]);
            }
            string command = "mono IXVEVO.Host.exe '" + jobsFolder + "'";
            // exec: the shell (dash, where SHELL is not set) must not stay between the terminal and the start, or Ctrl+C ends it too
            var start = inTerminal ? new ProcessStartInfo("script", "-qfec \"exec " + command + "\" /dev/null") : new ProcessStartInfo("mono", command.Substring(5));
            start.WorkingDirectory = ProgramFolder;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["HOME"] = workFolder + "home";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = workFolder + "machine";
            if (inTerminal)
            {
                // Mono catches Ctrl+C only in a terminal whose type it drives; CI's TERM may be "dumb".
                start.EnvironmentVariables["TERM"] = "xterm";
            }
            _process = Process.Start(start);
            Assert.Contains("Watching", _process.StandardOutput.ReadLine());
        }

        /// <summary>Presses Ctrl+C in the terminal; gives the exit code.</summary>
        public int PressCtrlC()
        {
            _process.StandardInput.Write("\x03");
            _process.StandardInput.Flush();
            return WaitForExit();
        }

        /// <summary>Presses Enter; gives the exit code.</summary>
        public int Stop()
        {
            _process.StandardInput.WriteLine();
            return WaitForExit();
        }

        public int WaitForExit()
        {
            // Mono's shutdown now and then waits for an idle thread-pool worker's timeout (seen: 47 s
            // after "Stopped."); a start that never ends still fails here.
            Assert.True(_process.WaitForExit(90000), "the start did not stop");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }

        /// <summary>Waits until the condition holds; false after the timeout.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}

namespace IXVEVO.Tests
{
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using IXVEVO.Desktop.Models.DeliveryAndStatus;
    using IXVEVO.Models.Cancellation;
    using IXVEVO.Models.Core;
    using IXVEVO.Models.DeliveryAndStatus;
    using IXVEVO.Models.Events.Interfaces;
    using IXVEVO.Models.Observe.Interfaces;

    /// <summary>
    /// Builds jobs in this process through the factories the start registers, and records their events.
    /// </summary>
    public sealed class JobRecorder : IHPObserver<IEvent>
    {
        public readonly ConcurrentQueue<IEvent> Events = new ConcurrentQueue<IEvent>();
        public readonly ConcurrentQueue<Exception> Errors = new ConcurrentQueue<Exception>();
        public readonly ManualResetEventSlim Completed = new ManualResetEventSlim();

        /// <summary>As the start does: the native libraries lie beside the program, and the factories are registered.</summary>
        public static void UseProgramFolder()
        {
            AppSettings.HomeDirectory = HostProcess.ProgramFolder;
            DesktopFactorySingleton.RegisterFactories();
        }

        /// <summary>Builds the job of the INI (null when it cannot be built) and records its events.</summary>
        public static ContentJob Build(string jobIni, JobRecorder recorder)
        {
            UseProgramFolder();
            using (var cancel = new CancelTokenSource())
            {
                var job = (ContentJob)new ContentJobFactory().CreateContentJobAsync(jobIni, cancel.Token, DeliveryPausedState.NotPaused).Result;
                job?.Subscribe(recorder);
                return job;
            }
        }

        /// <summary>Runs the job to its end; gives its state.</summary>
        public static ContentJobState Run(string jobIni, JobRecorder recorder = null)
        {
            recorder = recorder ?? new JobRecorder();
            ContentJob job = Build(jobIni, recorder);
            Task.Run(() => job.StartAsync());
            Assert.True(recorder.Completed.Wait(20000), "the job did not end");
            return job.State;
        }

        public void OnCompleted(IHPObservable<IEvent> observable)
        {
            Completed.Set();
        }

        public void OnError(Exception error, IHPObservable<IEvent> observable)
        {
            Errors.Enqueue(error);
        }

        public void OnNext(IEvent value, IHPObservable<IEvent> observable)
        {
            Events.Enqueue(value);
        }
    }
}

namespace IXVEVO.Tests
{
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// A raw TCP printer on the loopback address: keeps the bytes of each connection, and sends the
    /// answer, if any, when the sender closed its side. A held printer accepts connections but reads
    /// nothing until released.
    /// </summary>
    public sealed class Printer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ManualResetEventSlim _reading;
        public readonly ConcurrentQueue<byte[]> Jobs = new ConcurrentQueue<byte[]>();
        public int Accepted;

        public Printer(bool held = false, string answer = null)
        {
            _reading = new ManualResetEventSlim(!held);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        Interlocked.Increment(ref Accepted);
                        new Thread(() => Serve(client, answer)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public string Address
        {
            get { return "127.0.0.1:" + Port; }
        }

        /// <summary>A loopback port that refuses connections (nothing listens on it).</summary>
        public static int RefusingPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Whether some connection delivered exactly these bytes.</summary>
        public bool Received(byte[] content)
        {
            return HostProcess.WaitFor(() => Jobs.Any(job => job.SequenceEqual(content)));
        }

        public void Release()
        {
            _reading.Set();
        }

        public void Dispose()
        {
            _listener.Stop();
            _reading.Set();
        }

        private void Serve(TcpClient client, string answer)
        {
            using (client)
            using (var data = new MemoryStream())
            {
                _reading.Wait();
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.CopyTo(data);
                    if (answer != null)
                    {
                        // A peer that answers once the job's end was sent (the sender closed its side).
                        byte[] reply = Encoding.UTF8.GetBytes(answer);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException)
                {
                }
                Jobs.Enqueue(data.ToArray());
            }
        }
    }
}

namespace IXVEVO.Tests
{
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// A device on the loopback address that answers each connection with its status word.
    /// </summary>
    public sealed class Device : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public volatile string Status;
        public int Polls;

        public Device(string status)
        {
            Status = status;
            _listener.Start();
            Address = "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = _listener.AcceptTcpClient())
                        {
                            Interlocked.Increment(ref Polls);
                            byte[] word = Encoding.ASCII.GetBytes(Status + "\n");
                            client.GetStream().Write(word, 0, word.Length);
                        }
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public string Address { get; }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}

namespace IXVEVO.Tests
{
    using System.Net;
    using System.Threading.Tasks;
    using IXVEVO.Models.Cancellation.Interfaces;
    using IXVEVO.Models.DeliveryAndStatus.Delivery;
    using IXVEVO.Models.Network;
    using IXVEVO.Models.Network.Interfaces;
    using IXVEVO.Models.Properties;

    /// <summary>
    /// Delivery attributes ("key", "value", ...) for endpoints and services built in tests.
    /// </summary>
    public static class Delivery
    {
        public static DeliveryAttributes Attributes(params string[] keyValues)
        {
            var properties = new PropertyBag();
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                properties.Add(keyValues[i], keyValues[i + 1]);
            }
            return new DeliveryAttributes(properties);
        }
    }

    /// <summary>
    /// A connectivity service that reports adapters of one type in the given states (eth0, eth1, ...).
    /// </summary>
    public class Adapters : NetworkConnectivityService
    {
        private readonly NetworkType _type;
        private readonly NetworkConnectionState[] _states;

        public Adapters(NetworkType type, params NetworkConnectionState[] states)
        {
            _type = type;
            _states = states;
        }

        public override List<INetworkAdapter> GetAdapters()
        {
            return _states.Select((state, i) => (INetworkAdapter)new NetworkAdapter(state, _type, "eth" + i, "eth" + i)).ToList();
        }

        public override Task<bool> WaitForNetworkAddressChangeAsync(INetworkAdapter adapter, ICancelToken cancelToken)
        {
            throw new NotSupportedException();
        }

        public override INetworkAdapter GetAdapterFromIpAddress(IPAddress address)
        {
            throw new NotSupportedException();
        }

        public override INetworkAdapter GetAdapterFromHostName(string hostName)
        {
            throw new NotSupportedException();
        }
    }
}
