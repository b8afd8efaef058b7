// The calls that the application hosting the library makes, run with Mono's csharp from the
// program's folder (see README.md).
using System.IO;
using System.Threading;
using Microsoft.Win32;
using IXVEVO.DeliveryAndStatus.Desktop.Models.Core;
using IXVEVO.DeliveryAndStatus.Desktop.Models.Print;
using IXVEVO.DeliveryAndStatus.Desktop.Models.Queries;
using IXVEVO.Desktop.Models.Core;
using IXVEVO.Desktop.Models.DeliveryAndStatus;
using IXVEVO.Desktop.Utility;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Factory;
using IXVEVO.Models.Print.Interfaces;

class Driver : IPrinterDriver
{
    public string Name { get; set; }
}

class Queue : IPrintQueue
{
    public string Name { get; set; }
    public bool IsStatic { get; set; }
    public IPrinterDriver PrinterDriver { get; set; }
    public override string ToString() { return Name; }
}

var queues = new[]
{
    new Queue { Name = "Front \"A\"", IsStatic = true, PrinterDriver = new Driver { Name = "Model 400 PCL 6" } },
    new Queue { Name = "Back", IsStatic = false, PrinterDriver = new Driver { Name = "Model 400 PCL 6" } },
    new Queue { Name = "Lab", IsStatic = true, PrinterDriver = new Driver { Name = "Model 400 pcl 6" } }
};

// The print settings application, started for a queue.
var settings = new NativeQueueSettings(queues[0]);
Console.WriteLine("Show: {0} (process {1})", settings.Show(), settings.SettingsProcessId);
Thread.Sleep(2000);

// Queries over the queues that the caller hands in.
var pcl = new PrintDriverNameQuery("PCL");
var fixedQueues = new StaticPrintQueueQuery();
Console.WriteLine("PCL driver: {0}", string.Join(", ", queues.Where(pcl.MeetsCriteria)));
Console.WriteLine("Static: {0}", string.Join(", ", queues.Where(fixedQueues.MeetsCriteria)));

// Registry values, read from the opened key and from another key under the same root.
using (var key = Registry.CurrentUser.CreateSubKey(@"Software\IXVEVO\Example"))
{
    key.SetValue("Name", "front desk");
    key.SetValue("Copies", 2);
}
using (var key = Registry.CurrentUser.CreateSubKey(@"Software\IXVEVO\Example\Other"))
{
    key.SetValue("Tray", "2");
}
using (var store = new RegistryKeyValueStore(RegistryKeyValueStore.HKEY_CURRENT_USER, @"Software\IXVEVO\Example", RegistryKeyPermissionCheck.ReadSubTree))
{
    string name, tray;
    uint copies;
    bool found = store.GetValue("Name", out name) & store.GetValue("Copies", out copies) &
                 store.GetValue(@"Software\IXVEVO\Example\Other", "Tray", out tray);
    Console.WriteLine("Registry: found={0} Name={1} Copies={2} Other\\Tray={3} Missing={4}",
        found, name, copies, tray, store.GetValue("Missing", out name));
}
Registry.CurrentUser.DeleteSubKeyTree(@"Software\IXVEVO\Example");

// An INI value written, flushed and read back.
string ini = Path.Combine(Path.GetTempPath(), "example.ini");
var file = new IniConfigFile(ini, "Settings");
file.WriteValue("Color", "blue");
file.Flush();
Console.WriteLine("INI: Color={0}", new IniConfigFile(ini, "settings").ReadValue("COLOR"));
File.Delete(ini);

// Factory lookups, before and after Shutdown.
DesktopFactorySingleton.RegisterFactories();
DesktopFactorySingleton.Register(typeof(Driver), new DesktopStreamFactory());
Console.WriteLine("Factories: Driver={0}, IJobConfiguration={1}", FactorySingleton.GetFactory(typeof(Driver)), FactorySingleton.GetFactory(typeof(IJobConfiguration)));
DesktopFactorySingleton.Shutdown();
Console.WriteLine("After Shutdown: Driver={0}, IJobConfiguration={1}", FactorySingleton.GetFactory(typeof(Driver)), FactorySingleton.GetFactory(typeof(IJobConfiguration)));
DesktopFactorySingleton.RegisterFactories();
Console.WriteLine("Registered anew: IJobConfiguration={0}", FactorySingleton.GetFactory(typeof(IJobConfiguration)));

// A missing content file opens as null.
Console.WriteLine("Missing input stream: {0}", new DesktopStreamFactory().CreateInputStream("/no/such/file") == null ? "null" : "opened");
