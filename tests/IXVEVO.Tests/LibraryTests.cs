/*
 * Tests the calls the hosting application makes: starting the settings program for a queue, queue
 * queries, the registry and ini settings stores, and the factory singleton. Queue serves as both
 * print queue and printer driver, returning itself as its driver, with DriverName as the driver's
 * name. Tests that touch shared state, such as the log beside the program, a registry key or the
 * registered factories, remove or restore it when done.
 */
using System;
using System.IO;
using System.Linq;
using IXVEVO.DeliveryAndStatus.Desktop.Models.Core;
using IXVEVO.DeliveryAndStatus.Desktop.Models.Print;
using IXVEVO.DeliveryAndStatus.Desktop.Models.Queries;
using IXVEVO.Desktop.Models.Core;
using IXVEVO.Desktop.Models.DeliveryAndStatus;
using IXVEVO.Desktop.Utility;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Factory;
using IXVEVO.Models.Print.Interfaces;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The calls that the hosting application makes.
    /// </summary>
    public class LibraryTests
    {
        private class Queue : IPrintQueue, IPrinterDriver
        {
            public Queue(string name, bool isStatic, string driver)
            {
                Name = name;
                IsStatic = isStatic;
                DriverName = driver;
            }

            public string Name { get; }
            public bool IsStatic { get; }
            public string DriverName { get; }
            public IPrinterDriver PrinterDriver => this;
            string IPrinterDriver.Name => DriverName;
        }

        [Fact]
        public void Show_StartsTheSettingsApplication_WithTheQueueNameQuoted_OrFailsWithoutIt()
        {
            string log = HostProcess.ProgramFolder + "hpeprint.log";
            // The program appends to its log on every run, so the log is removed before and after
            // the test to see only this run's line.
            File.Delete(log);
            try
            {
                HostProcess.InFolder(HostProcess.ProgramFolder, () =>
                {
                    // The queue name holds quotes and a backslash; the settings program must
                    // receive it unchanged, as one argument after -PrintSettings=.
                    var settings = new NativeQueueSettings(new Queue("Front \"A\" \\", true, "PCL"));
                    Assert.True(settings.Show());
                    // A positive SettingsProcessId shows that a process was started.
                    Assert.True(settings.SettingsProcessId > 0);
                    Assert.True(HostProcess.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Length > 0));
                    Assert.Equal("-PrintSettings=Front \"A\" \\", File.ReadAllText(log).Trim('\n'));
                });
                using (var empty = new TempFolder())
                {
                    // An empty folder has no settings program to start, so Show returns false.
                    HostProcess.InFolder(empty.Path, () => Assert.False(new NativeQueueSettings(new Queue("Back", true, "PCL")).Show()));
                }
            }
            finally
            {
                File.Delete(log);
            }
        }

        [Fact]
        public void Queries_KeepStaticQueues_AndQueuesWhoseDriverNameHoldsTheText_CaseSensitively()
        {
            var queues = new[] { new Queue("A", true, "Model 400 PCL 6"), new Queue("B", false, "Model 400 PCL 6"), new Queue("C", true, "Model 400 pcl 6") };
            // Driver-name matching ignores whether a queue is static and is case-sensitive, so C's
            // lower-case pcl does not match. The static query keeps A and C and rejects null.
            Assert.Equal(new[] { "A", "B" }, queues.Where(new PrintDriverNameQuery("PCL").MeetsCriteria).Select(q => q.Name));
            Assert.Equal(new[] { "A", "C" }, queues.Where(new StaticPrintQueueQuery().MeetsCriteria).Select(q => q.Name));
            Assert.False(new StaticPrintQueueQuery().MeetsCriteria(null));
        }

        [Fact]
        public void RegistryStore_ReadsStringsAndNumbers_FromItsKeyAndAnother_AndMissingOnesAsNotFound()
        {
            // A fresh key under HKEY_CURRENT_USER for each run, removed with its subtree in
            // finally.
            string key = @"Software\IXVEVO\Tests\" + Guid.NewGuid().ToString("N");
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                k.SetValue("Name", "front");
                // An int is stored as a number value, which the store reads back as uint.
                k.SetValue("Copies", 3);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(key + @"\Other"))
            {
                k.SetValue("Tray", 2);
            }
            try
            {
                using (var store = new RegistryKeyValueStore(RegistryKeyValueStore.HKEY_CURRENT_USER, key, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    string text;
                    uint number;
                    Assert.True(store.GetValue("Name", out text));
                    Assert.Equal("front", text);
                    Assert.True(store.GetValue("Copies", out number));
                    Assert.Equal(3u, number);
                    // The overload taking a key path reads from a key other than the store's own.
                    Assert.True(store.GetValue(key + @"\Other", "Tray", out number));
                    Assert.Equal(2u, number);
                    // A missing value or a missing key yields false rather than an exception.
                    Assert.False(store.GetValue("Missing", out text));
                    Assert.False(store.GetValue(key + @"\Missing", "Tray", out number));
                }
                using (var missing = new RegistryKeyValueStore(RegistryKeyValueStore.HKEY_CURRENT_USER, key + @"\Missing", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    string text;
                    // For a key that does not exist, Open returns false and reads fail as well.
                    Assert.False(missing.Open());
                    Assert.False(missing.GetValue("Name", out text));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key);
            }
        }

        [Fact]
        public void IniFile_ReadsBackWhatItWrote_AndDeletesKeysAndSections()
        {
            using (var dir = new TempFolder())
            {
                var file = new IniConfigFile(dir.Path + "settings.ini", "Main");
                file.WriteValue("Color", "blue");
                file.WriteValue("Other", "Size", "A4");
                file.WriteValue("Color", "red");
                file.Flush();
                // A second instance using different letter case finds the value, so section and
                // key names are case-insensitive, and the later write replaced blue.
                Assert.Equal("red", new IniConfigFile(dir.Path + "settings.ini", "MAIN").ReadValue("color"));
                Assert.Equal("A4", file.ReadValue("Other", "Size"));
                // A null value deletes the key and a null key deletes the whole section; reading a
                // missing entry gives an empty string.
                file.WriteValue("Color", null);
                file.WriteValue("Other", null, null);
                Assert.Equal("", file.ReadValue("Color"));
                Assert.Equal("", file.ReadValue("Other", "Size"));
                // Only the empty default section is left in the file.
                Assert.Equal(new[] { "[Main]" }, File.ReadAllLines(dir.Path + "settings.ini"));
            }
        }

        [Fact]
        public void RegisteredFactory_IsFound_UntilShutdown_AfterWhichTheFactoriesAreRegisteredAnew()
        {
            JobRecorder.UseProgramFolder();
            var factory = new DesktopStreamFactory();
            DesktopFactorySingleton.Register(typeof(Queue), factory);
            Assert.Same(factory, FactorySingleton.GetFactory(typeof(Queue)));
            // Shutdown clears the registered factories, the built-in IJobConfiguration one
            // included, until RegisterFactories installs the defaults again.
            DesktopFactorySingleton.Shutdown();
            Assert.Null(FactorySingleton.GetFactory(typeof(Queue)));
            Assert.Null(FactorySingleton.GetFactory(typeof(IJobConfiguration)));
            DesktopFactorySingleton.RegisterFactories();
            Assert.IsType<DesktopJobConfigFactory>(FactorySingleton.GetFactory(typeof(IJobConfiguration)));
            // A stream factory returns null, not an exception, for a file that does not exist.
            Assert.Null(new DesktopStreamFactory().CreateInputStream("/no/such/file"));
        }
    }
}
