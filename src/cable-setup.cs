/*
 * Checks whether both virtual audio cables, A and B, are usable and, when neither shows up, runs a
 * vendor installer only after verifying it. Main passes the single argument to DriverSetup.Run,
 * which reads Plug and Play devices through ISystem, summarises each cable with CableState.Read
 * and turns the outcome into an exit code. WindowsSystem opens the installer file, checks its
 * SHA-256 digest, its WinVerifyTrust result through VendorTrust and its signer thumbprint, and
 * keeps the file open while the elevated installer runs. After installing, devices are read again
 * to confirm the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TeaInstaller {
 internal sealed class Device { internal string Name, Class, Id, Status; internal uint Error; }
 internal sealed class CableState {
   internal bool Present, Healthy, Ready;
   /// <summary>
   /// A cable matches by exact device name for MEDIA entries and by the name in parentheses at the
   /// end of the name for endpoints. Example: one MEDIA entry with Error 0 and Status "OK", plus
   /// only a healthy endpoint under the first ID prefix, gives Present and Healthy but not Ready,
   /// which Run reports as code 20.
   /// </summary>
   internal static CableState Read(IEnumerable<Device> devices, string letter) {
     var name = "VB-Audio Virtual Cable " + letter;
     var hardware = devices.Where(d => d.Class == "MEDIA" && d.Name == name).ToArray();
     var endpoints = devices.Where(d => d.Class == "AudioEndpoint" && d.Name != null &&
       d.Name.EndsWith("(" + name + ")", StringComparison.Ordinal)).ToArray();
     var healthy = new Func<Device, bool>(d => d.Error == 0 && d.Status == "OK");
     // Healthy needs at least one hardware entry and every such entry healthy, so an empty match
     // is not healthy.
     var ok = hardware.Length > 0 && hardware.All(healthy);
     var render = endpoints.Any(d => healthy(d) && (d.Id ?? "").StartsWith(@"SWD\MMDEVAPI\{0.0.0.", StringComparison.OrdinalIgnoreCase));
     var capture = endpoints.Any(d => healthy(d) && (d.Id ?? "").StartsWith(@"SWD\MMDEVAPI\{0.0.1.", StringComparison.OrdinalIgnoreCase));
     // Present is true if anything matches, even a failed or disabled device, so a partial cable
     // blocks installation in Run.
     return new CableState { Present = hardware.Length > 0 || endpoints.Length > 0, Healthy = ok, Ready = ok && render && capture };
   }
 }
 /// <summary>
 /// DriverSetup.Run reaches the operating system only through these four members.
 /// </summary>
 internal interface ISystem { Device[] Devices(); IDisposable ValidateAndLockVendor(); int InstallVendor(); void Write(string message); }
 internal sealed class WindowsSystem : ISystem {
  internal const string VendorHash = "B4DA261629C17105A981542A4277CDFF33A2E97CF22A98E622A9E335EB5C1E25";
  internal const string VendorSigner = "A77952D93229D0EC36E2543081EEA7D125732B9C";
  readonly string vendor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VBCable_AB_PackSetup.exe");
  public Device[] Devices() {
   var result = new List<Device>();
   using (var searcher = new ManagementObjectSearcher("SELECT Name,PNPClass,DeviceID,Status,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass='MEDIA' OR PNPClass='AudioEndpoint'"))
   using (var data = searcher.Get())
    foreach (ManagementObject o in data) using (o) result.Add(new Device { Name=(string)o["Name"], Class=(string)o["PNPClass"], Id=(string)o["DeviceID"], Status=(string)o["Status"], Error=o["ConfigManagerErrorCode"]==null?uint.MaxValue:Convert.ToUInt32(o["ConfigManagerErrorCode"]) });
   return result.ToArray();
  }
  public IDisposable ValidateAndLockVendor() {
   // FileShare.Read lets others read the file but not open it for writing or deletion while this
   // stream is open. The stream itself is returned as the lock.
   var stream = new FileStream(vendor, FileMode.Open, FileAccess.Read, FileShare.Read);
   try {
    // Hashing reads the stream to its end. The hex string is uppercase without dashes, which is
    // the form VendorHash is compared in.
    string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    if (hash != VendorHash) throw new InvalidDataException("Original vendor installer checksum failed.");
    // Receives the same open stream, so the trust check runs on the handle that was just hashed.
    VendorTrust.Verify(vendor, stream);
    using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(vendor)))
     if (!string.Equals(cert.Thumbprint, VendorSigner, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("VB-Audio signer does not match the validated original package.");
    // On any failure the catch disposes the stream before rethrowing, so no lock is left behind.
    return stream;
   } catch { stream.Dispose(); throw; }
  }
  public int InstallVendor() {
   // Shell execute with the runas verb asks Windows for elevation. A refusal surfaces as a
   // Win32Exception that Run catches.
   using (var process = Process.Start(new ProcessStartInfo {
    FileName=vendor, UseShellExecute=true, Verb="runas", WorkingDirectory=Path.GetDirectoryName(vendor)
   })) { if (process == null) throw new InvalidOperationException("Windows did not return a vendor process."); process.WaitForExit(); return process.ExitCode; }
  }
  public void Write(string message) { Console.WriteLine(message); }
 }
 internal static class VendorTrust {
  /// <summary>
  /// Each Size field is set to the marshalled size of its structure before the call.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct FileInfo { internal uint Size; [MarshalAs(UnmanagedType.LPWStr)] internal string Path; internal IntPtr Handle, KnownSubject; }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct TrustData { internal uint Size; internal IntPtr PolicyCallback,SipClient; internal uint UiChoice,RevocationChecks,UnionChoice; internal IntPtr File; internal uint StateAction; internal IntPtr StateData,Url; internal uint ProviderFlags,UiContext; internal IntPtr SignatureSettings; }
  [DllImport("wintrust.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
  static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
  internal static void Verify(string path, FileStream stream) {
   // Passing the open handle alongside the path lets the check use the file the caller already
   // holds locked.
   var file = new FileInfo { Size=(uint)Marshal.SizeOf(typeof(FileInfo)), Path=path, Handle=stream.SafeFileHandle.DangerousGetHandle() };
   var fileBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo))); Marshal.StructureToPtr(file, fileBuffer, false);
   var data = new TrustData { Size=(uint)Marshal.SizeOf(typeof(TrustData)), UiChoice=2, RevocationChecks=1, UnionChoice=1, File=fileBuffer, StateAction=1, ProviderFlags=0x80 };
   var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); int result;
   // Any nonzero result throws with the code shown as eight hex digits.
   try { result = WinVerifyTrust(new IntPtr(-1), ref action, ref data); if (result != 0) throw new InvalidDataException("VB-Audio signature validation failed (0x" + result.ToString("X8") + ")."); }
   finally { data.StateAction = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); Marshal.DestroyStructure(fileBuffer, typeof(FileInfo)); Marshal.FreeHGlobal(fileBuffer); }
  }
 }
 internal static class DriverSetup {
  internal static int Run(string mode, ISystem system) {
   // Anything other than the three modes prints usage and returns 64 without reading devices.
   if (mode != "probe" && mode != "install" && mode != "verify-vendor") { system.Write("Usage: cable-setup.exe probe|install|verify-vendor"); return 64; }
   try {
    // Only validates the installer. Devices are not read and nothing is started.
    if (mode == "verify-vendor") { using (system.ValidateAndLockVendor()) system.Write("Original VB-Audio checksum and trusted signature verified; no installer started."); return 0; }
    var devices=system.Devices(); var a=CableState.Read(devices,"A"); var b=CableState.Read(devices,"B");
    // With both cables ready, install returns 0 without starting the vendor installer.
    if (a.Ready && b.Ready) { system.Write("Existing Cable A and B are ready; preserved."); return 0; }
    // Any partial presence returns 20 before probe or install, so the installer runs only when
    // neither cable shows up at all.
    if (a.Present || b.Present) { system.Write("Cable A/B is partial, disabled or awaiting restart. Restart Windows and check both devices. If still incomplete, repair with VB-Audio support before rerunning TEA Setup. No drivers changed."); return 20; }
    if (mode == "probe") { system.Write("Cable A and B are missing."); return 10; }
    // The lock covers the whole vendor run, so the validated file cannot be rewritten before it
    // starts.
    int code; using (system.ValidateAndLockVendor()) code=system.InstallVendor();
    // Vendor exit codes 0 and 3010 both count as success. Anything else returns 22.
    if (code!=0 && code!=3010) { system.Write("VB-Audio setup failed or was cancelled (exit "+code+"). Previous TEA files are kept."); return 22; }
    // Only Healthy is required here, so missing endpoints do not fail this check.
    devices=system.Devices(); if(!CableState.Read(devices,"A").Healthy || !CableState.Read(devices,"B").Healthy) { system.Write("VB-Audio setup closed but both healthy drivers were not detected. Restart Windows if requested, then rerun TEA Setup. Installation is not confirmed."); return 23; }
    // A confirmed install returns 3010 together with the restart message.
    system.Write("VB-Audio installed. Restart Windows before using TEA audio; routing still requires acceptance."); return 3010;
   } catch (Win32Exception ex) { system.Write(ex.NativeErrorCode==1223?"Administrator permission was cancelled. No TEA files were replaced.":"Windows could not start VB-Audio setup: "+ex.Message); return 22; }
     catch (Exception ex) { system.Write("Cable setup could not complete: "+ex.Message+" Keep Windows security enabled; your previous TEA installation is still available."); return 21; }
  }
 }
 /// <summary>
 /// Zero or several arguments become an empty mode, which leads to the usage message and exit code
 /// 64.
 /// </summary>
 internal static class Program { [STAThread] static int Main(string[] args){ return DriverSetup.Run(args.Length==1?args[0]:"", new WindowsSystem()); } }
}
