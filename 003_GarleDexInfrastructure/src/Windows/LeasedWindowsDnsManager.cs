/*
 * Points Windows adapter DNS at a local IPv4 loopback listener, and later restores it, by driving
 * a helper executable over line-based standard input and output. Apply and restore are serialized
 * by a semaphore and share one long-lived "session" helper that must answer READY, then OK to each
 * command. A registry value marks that a DNS backup exists. A backup is restored before any new
 * apply, and boot recovery is armed before applying and disarmed once nothing is left to restore.
 * Crash recovery asks a one-shot "status" helper and restores only when it reports PENDING.
 */
using System.IO.Pipes;
using System.Diagnostics;
using System.Net;
using System.Security.AccessControl;
using GarleDex.Core.Interfaces;
using GarleDex.Network;

namespace GarleDex.Infrastructure.Windows;

public sealed class LeasedWindowsDnsManager(IBootRecoveryRegistrar recovery): IWindowsDnsManager,IDisposable{
 const string NotSupported="Adapter DNS configuration is only supported on Windows.";
 static readonly string Helper = Path.Combine(AppContext.BaseDirectory,"GarleDex.AdapterHelper.exe");
 readonly IBootRecoveryRegistrar _bootRecovery = recovery;
 readonly SemaphoreSlim _gate = new(1);
 readonly WindowsDns _journal = new();
 /// <summary>
 /// The session helper, or null when none is open; it is taken out with Interlocked.Exchange so
 /// that only one caller disposes it.
 /// </summary>
 Process? _worker;
 /// <summary>
 /// Set once this instance has applied; restore uses it to tell a helper that is ACTIVE for this
 /// instance from one it did not start.
 /// </summary>
 bool _ownsJournal;
 public bool HasActiveBackup(){
  if(!OperatingSystem.IsWindows())return false;
  // Only the value's existence is checked, never its content.
  return Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Fendatia\\GarleDex","AdapterDnsBackupV1",null)!=null;
 }
 public Core.Models.AdapterDnsBackupDocument? ReadBackup(){
  var records=_journal.Load();
  if(records.Count==0)return null;
  var entries=records.GroupBy(static r=>r.Adapter).Select(group=>{
   var v4=(group.FirstOrDefault(static r=>!r.V6)?.Original??"").Split(',',StringSplitOptions.RemoveEmptyEntries);
   var v6=(group.FirstOrDefault(static r=>r.V6)?.Original??"").Split(',',StringSplitOptions.RemoveEmptyEntries);
   return new Core.Models.AdapterDnsBackupEntry{AdapterId=group.Key.ToString("B"),AdapterName=group.Key.ToString("B"),WasIpv4Dhcp=v4.Length==0,Ipv4DnsServers=v4,WasIpv6Dhcp=v6.Length==0,Ipv6DnsServers=v6};
  }).ToArray();
  // CreatedAt is not taken from the records, so it is fixed at MinValue.
  return new Core.Models.AdapterDnsBackupDocument{IsActive=true,CreatedAt=DateTimeOffset.MinValue,Adapters=entries,IntegrityHash=Core.Models.AdapterDnsBackupDocument.ComputeHash(entries)};
 }
 static Process Launch(string mode){
  var process=Process.Start(new ProcessStartInfo(Helper,mode){
   UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,
   WorkingDirectory=AppContext.BaseDirectory});
  return process?? throw new IOException("Windows DNS helper did not start.");
 }
 static async Task<string?> GetWorkerStatusAsync(CancellationToken token){
  using var status=Launch("status");
  return await status.StandardOutput.ReadLineAsync(token).ConfigureAwait(false);
 }
 async Task ReleaseAsync(){
  if(Interlocked.Exchange(ref _worker,null) is not {} p) return;
  using(p){
   // Closing standard input ends the helper's input stream before waiting for it to exit.
   p.StandardInput.Close();
   await p.WaitForExitAsync().ConfigureAwait(false);
  }
 }
 async Task OpenAsync(){
  // A live session is reused; an exited one is disposed and relaunched.
  if(_worker is not null && !_worker.HasExited) return;
  ClosePipe();
  _worker=Launch("session");
  var response=await _worker.StandardOutput.ReadLineAsync().ConfigureAwait(false);
  // Any reply other than READY, including end of stream, discards the process and throws with the
  // reply as the message.
  if(response!="READY"){ClosePipe();throw new IOException(response??"Windows DNS helper did not respond.");}
 }
 async Task CommandAsync(string command){
  var worker=_worker ?? throw new IOException("Windows DNS helper is unavailable.");
  await worker.StandardInput.WriteLineAsync(command).ConfigureAwait(false);
  await worker.StandardInput.FlushAsync().ConfigureAwait(false);
  string? response=await worker.StandardOutput.ReadLineAsync().ConfigureAwait(false);
  if(response!="OK")throw new IOException(response??"Windows DNS helper disconnected.");
 }
 void ClosePipe(){if(Interlocked.Exchange(ref _worker,null) is not {} p)return; try{p.StandardInput.Close();} finally{p.Dispose();}}
 /// <summary>
 /// Only these exception types become failed results; any others propagate to the caller.
 /// </summary>
 static bool Recoverable(Exception ex)=>ex is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception;
 public async Task<WindowsDnsOperationResult> ApplyLocalProxyDnsAsync(string targetAdapterId,string ipv4Dns,string? ipv6Dns,
  Func<CancellationToken,Task<bool>> connectivityProbe,CancellationToken cancellationToken=default){
  if(!OperatingSystem.IsWindows())return new(false,NotSupported,false);
  if(!IPAddress.TryParse(ipv4Dns,out var ip)||ip.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||!IPAddress.IsLoopback(ip))
   return new(false,"Windows DNS requires an IPv4 loopback listener.",false);
  // "*" is sent when no adapter is given; a given GUID is normalized to "D" form, so braces are
  // dropped.
  var target="*";
  if(!string.IsNullOrWhiteSpace(targetAdapterId)){if(!Guid.TryParse(targetAdapterId,out var guid))return new(false,"Invalid Windows adapter identifier.",false);target=guid.ToString("D");}
  await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
  try{
   if(!await connectivityProbe(cancellationToken).ConfigureAwait(false))return new(false,"The upstream DNS connectivity check failed.",false);
   await OpenAsync().ConfigureAwait(false);
   if(HasActiveBackup())await CommandAsync("RESTORE").ConfigureAwait(false);
   // Arming before the apply command keeps recovery registered if the process dies mid-apply.
   _bootRecovery.Arm("dns");
   _ownsJournal=true;
   await CommandAsync($"{(ipv6Dns is null?"APPLY4":"APPLY46")} {ip} {target}").ConfigureAwait(false);
   return new(true,null,false);
  }catch(Exception ex) when(Recoverable(ex)){
   ClosePipe();
   // Recovery stays armed while a backup still exists, since the DNS may already have changed.
   if(!HasActiveBackup())_bootRecovery.Disarm("dns");
   return new(false,ex.Message,false);
  }finally{_gate.Release();}
 }
 public async Task<WindowsDnsOperationResult> RestoreOriginalDnsAsync(string? targetAdapterId=null,CancellationToken cancellationToken=default){
  if(!OperatingSystem.IsWindows())return new(false,NotSupported,false);
  await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);try{
  if(HasActiveBackup()){
   // GetWorkerStatusAsync launches a separate "status" helper. When this instance never applied
   // and has no session, ACTIVE counts as success and nothing is restored.
   if(!_ownsJournal&&_worker is null&&await GetWorkerStatusAsync(cancellationToken).ConfigureAwait(false)=="ACTIVE")return new(true,null,false);
   await OpenAsync().ConfigureAwait(false);
   await CommandAsync("RESTORE").ConfigureAwait(false);
  }
  await ReleaseAsync().ConfigureAwait(false);
  _ownsJournal=false;
  _bootRecovery.Disarm("dns");
  return new(true,null,false);
 }catch(Exception ex) when(Recoverable(ex)){if(_worker is {HasExited:true})ClosePipe();return new(false,ex.Message,false);}finally{_gate.Release();}}
 public async Task RecoverAfterCrashIfNeededAsync(bool proxyIsRunning,CancellationToken cancellationToken=default){
  if(proxyIsRunning||!HasActiveBackup()) return;
  var status=await GetWorkerStatusAsync(cancellationToken).ConfigureAwait(false);
  // Only PENDING triggers a restore, and a failed restore surfaces as an IOException.
  if(status=="PENDING"){var result=await RestoreOriginalDnsAsync(null,cancellationToken).ConfigureAwait(false);
   if(!result.Success)throw new IOException(result.ErrorMessage);}
 }
 /// <summary>
 /// Disposal closes the session without waiting for the helper to exit.
 /// </summary>
 public void Dispose()=>ClosePipe();
}
