/*
 * Exercises DriverSetup.Run and CableState against either FakeSystem, which replays queued device
 * lists and a scripted installer, or WindowsSystem, which reads Win32_PnPEntity.tsv from the
 * current folder. The tests expect these exit codes: 64 for usage, 0, 10 or 20 from probe, 21 on a
 * checksum mismatch, 22 when the installer fails, and 23 when a cable is unhealthy after install.
 * Environment.CurrentDirectory and Console.Out are process-wide, so the tests that change them
 * share that state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace TeaInstaller {
 public class DriverSetupTests {
  sealed class FakeSystem : ISystem {
   /// <summary>
   /// Each Devices call dequeues one array, so a test enqueues exactly one per read it expects; an
   /// extra read makes Queue.Dequeue throw InvalidOperationException.
   /// </summary>
   internal readonly Queue<Device[]> Reads = new Queue<Device[]>();
   internal Func<int> Installer = () => 0;
   internal readonly List<string> Output = new List<string>();
   public Device[] Devices() { return Reads.Dequeue(); }
   /// <summary>
   /// Disposing the returned MemoryStream leaves the fake unchanged.
   /// </summary>
   public IDisposable ValidateAndLockVendor() { return new MemoryStream(); }
   public int InstallVendor() { return Installer(); }
   public void Write(string message) { Output.Add(message); }
  }

  static Device Hardware(string letter, string status = "OK", uint error = 0) { return new Device { Name = "VB-Audio Virtual Cable " + letter, Class = "MEDIA", Status = status, Error = error }; }
  /// <summary>
  /// Ids ending in 0 and 1 give one cable two distinct endpoints.
  /// </summary>
  static Device Endpoint(string letter, string id) { return new Device { Name = "CABLE-" + letter + " Output (VB-Audio Virtual Cable " + letter + ")", Class = "AudioEndpoint", Id = @"SWD\MMDEVAPI\{0.0." + id + ".00000000}.{1}", Status = "OK" }; }
  static Device[] Ready(string letter) { return new[] { Hardware(letter), Endpoint(letter, "0"), Endpoint(letter, "1") }; }

  static void InFolder(string table) {
   // A new GUID-named temp folder hides tables from earlier tests; with a null table the folder
   // stays empty, so the query finds no devices.
   Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
   if (table != null) File.WriteAllText("Win32_PnPEntity.tsv", table);
  }

  [Fact]
  public void UnknownModePrintsUsage() {
   var system = new FakeSystem();
   Assert.Equal(64, DriverSetup.Run("", system));
   Assert.Equal(64, DriverSetup.Run("repair", system));
   Assert.Equal("Usage: cable-setup.exe probe|install|verify-vendor", system.Output[0]);
  }

  [Fact]
  public void ProbeReadsTheDeviceTable() {
   var table = "Name\tPNPClass\tDeviceID\tStatus\tConfigManagerErrorCode\n";
   // Hardware rows have a null Id, which concatenates as an empty cell.
   foreach (var d in Ready("A").Concat(Ready("B"))) table += d.Name + "\t" + d.Class + "\t" + d.Id + "\t" + d.Status + "\t" + d.Error + "\n";
   InFolder(table);
   Assert.Equal(0, DriverSetup.Run("probe", new WindowsSystem()));
  }

  [Fact]
  public void ProbeReportsPartialAndMissingCables() {
   var system = new FakeSystem();
   system.Reads.Enqueue(Ready("B"));
   system.Reads.Enqueue(new Device[0]);
   // Only B is ready, giving 20; the second run reads the empty array and gives 10.
   Assert.Equal(20, DriverSetup.Run("probe", system));
   Assert.Equal(10, DriverSetup.Run("probe", system));
  }

  [Fact]
  public void VerifyVendorAndInstallRejectOtherBytes() {
   // The file exists but its bytes differ, so both modes are expected to print "checksum failed"
   // and return 21.
   File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VBCable_AB_PackSetup.exe"), "not the vendor's installer");
   var system = new WindowsSystem();
   var output = new StringWriter();
   Console.SetOut(output);
   Assert.Equal(21, DriverSetup.Run("verify-vendor", system));
   InFolder(null);
   Assert.Equal(21, DriverSetup.Run("install", system));
   Assert.Equal(2, output.ToString().Split(new[] { "checksum failed" }, StringSplitOptions.None).Length - 1);
  }

  [Fact]
  public void InstallBranchesAfterTheVendorCheck() {
   var system = new FakeSystem { Installer = () => 3010 };
   // After a successful install, one more read is queued; the failing cases queue only the first
   // read.
   system.Reads.Enqueue(new Device[0]);
   system.Reads.Enqueue(new[] { Hardware("A"), Hardware("B") });
   Assert.Equal(3010, DriverSetup.Run("install", system));
   system = new FakeSystem { Installer = () => 1 };
   system.Reads.Enqueue(new Device[0]);
   Assert.Equal(22, DriverSetup.Run("install", system));
   system = new FakeSystem { Installer = () => { throw new Win32Exception(1223); } };
   system.Reads.Enqueue(new Device[0]);
   Assert.Equal(22, DriverSetup.Run("install", system));
   // Win32Exception 1223 is expected to map to this message and 22.
   Assert.Equal("Administrator permission was cancelled. No TEA files were replaced.", system.Output[0]);
   system = new FakeSystem();
   system.Reads.Enqueue(new Device[0]);
   system.Reads.Enqueue(new[] { Hardware("A"), Hardware("B", "Error", 22) });
   // Installer returns 0, but B reports Error with code 22, so the result is 23.
   Assert.Equal(23, DriverSetup.Run("install", system));
  }

  [Fact]
  public void CableStateRules() {
   var a = Ready("A");
   Assert.True(CableState.Read(a, "A").Ready);
   Assert.False(CableState.Read(a, "B").Present);
   Assert.False(CableState.Read(new[] { a[0], a[1] }, "A").Ready);
   Assert.False(CableState.Read(new[] { a[0], a[2] }, "A").Ready);
   // Health needs only hardware with status OK and error 0; readiness also needs both endpoints.
   Assert.True(CableState.Read(new[] { a[0], a[1] }, "A").Healthy);
   Assert.False(CableState.Read(new[] { Hardware("A", "OK", 22), a[1], a[2] }, "A").Healthy);
   Assert.False(CableState.Read(new[] { Hardware("A", "Degraded"), a[1], a[2] }, "A").Healthy);
   // An endpoint alone counts as present but not healthy.
   Assert.True(CableState.Read(new[] { a[2] }, "A").Present);
   Assert.False(CableState.Read(new[] { a[2] }, "A").Healthy);
  }
 }
}
