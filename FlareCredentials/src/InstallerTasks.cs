/*
 * Manages the scheduled tasks, running client processes and common desktop shortcut for the Flare
 * client by building PowerShell scripts and running them in a child process. Each entry point
 * first calls Boundary, so only a SYSTEM caller naming the "FlareCredentialBroker" service and one
 * of the two client paths held by InstallerTransaction gets through. Client paths are spliced into
 * single-quoted PowerShell literals via Literal. Configure registers both tasks and the shortcut
 * and then patches the shortcut's bytes, Verify checks that result, Pause and Remove take the
 * tasks down, and Resume starts the resident task.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Security.Principal;

namespace Flare.Credentials {
 internal static class InstallerTasks {
  /// <summary>
  /// Comparison is exact string equality, so a client path that differs only in letter case or
  /// separators is rejected.
  /// </summary>
  static void Boundary(string service, string client) {
   if (!WindowsIdentity.GetCurrent().IsSystem||service!="FlareCredentialBroker"||(client!=InstallerTransaction.Client && client!=InstallerTransaction.RepairClient)) throw new UnauthorizedAccessException("Invalid production task scope.");
  }
  /// <summary>
  /// Doubling a quote is how a single-quoted PowerShell string escapes it, so callers must wrap the
  /// result in single quotes: C:\it's becomes 'C:\it''s'.
  /// </summary>
  static string Literal(string value) { return value.Replace("'", "''"); }
  static void Shell(string script) {
   string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
   // -EncodedCommand takes Base64 of UTF-16LE text, so quotes in the script need no command-line
   // escaping; the prepended $ErrorActionPreference='Stop' turns non-terminating cmdlet errors
   // into a failing exit code.
   using(Process child = Process.Start(new ProcessStartInfo(powershell, "-NoProfile -NonInteractive -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop'; "+script))){UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true})) {
    StringBuilder errors=new StringBuilder();
    // Both streams are drained asynchronously so a full pipe buffer cannot stall the child;
    // standard output is discarded.
    child.OutputDataReceived+=delegate(object sender, DataReceivedEventArgs value){};
    // Stderr text is kept to at most 2000 characters in total; the lock is there because the
    // handler can run on another thread.
    child.ErrorDataReceived+=delegate(object sender, DataReceivedEventArgs value){ if(value.Data!=null) lock(errors){ if(errors.Length<2000) errors.Append(value.Data.Substring(0, Math.Min(value.Data.Length, 2000-errors.Length))); } };
    child.BeginOutputReadLine(); child.BeginErrorReadLine();
    if(!child.WaitForExit(30000)) { child.Kill(); throw new IOException("Task coordinator timeout."); }
    // The parameterless wait after a successful timed wait lets the asynchronous stream readers
    // finish.
    child.WaitForExit();
    if(child.ExitCode!=0) throw new IOException("Task coordination failed.");
   }
  }
  internal static void Pause(string service, string client) {
   Boundary(service, client);
   // Each task is disabled before it is stopped so a trigger cannot start it again, and absent
   // tasks are skipped; then every Flare.exe whose executable path equals client is killed, with
   // up to 5 seconds' wait per process.
   Shell("foreach($n in @('FlareResident','FlareMaintenance')){if(Get-ScheduledTask -TaskName $n -ErrorAction SilentlyContinue){Disable-ScheduledTask -TaskName $n | Out-Null; Stop-ScheduledTask -TaskName $n}}; Get-CimInstance Win32_Process -Filter \"Name='Flare.exe'\" | Where-Object { $_.ExecutablePath -eq '"+Literal(client)+"' } | ForEach-Object { $p=Get-Process -Id $_.ProcessId; $p.Kill(); $p.WaitForExit(5000) | Out-Null }");
  }
  internal static void Configure(string service, string client) { ConfigureCore(service, client); }
  static void ConfigureCore(string service, string client) {
   Boundary(service, client);
   StateSecurity.ValidatePath(Path.GetDirectoryName(client), client);
   // FlareResident runs the client at logon for the Users group with limited rights and no time
   // limit; FlareMaintenance runs it with --maintenance as SYSTEM at startup, at logon and every
   // 15 minutes from one minute ahead, each run capped at 2 minutes. -Force replaces existing
   // tasks, the SDDL gives full access to SYSTEM and Administrators and read/execute to
   // authenticated users, and the shortcut is deleted first so no earlier properties survive.
   Shell("$a=New-ScheduledTaskAction -Execute '"+Literal(client)+"' ; $p=New-ScheduledTaskPrincipal -GroupId 'S-1-5-32-545' -RunLevel Limited; Register-ScheduledTask -TaskName 'FlareResident' -Action $a -Trigger (New-ScheduledTaskTrigger -AtLogOn) -Principal $p -Settings (New-ScheduledTaskSettingsSet -ExecutionTimeLimit ([TimeSpan]::Zero)) -Force | Out-Null; $a=New-ScheduledTaskAction -Execute '"+Literal(client)+"' -Argument '--maintenance'; $p=New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest; Register-ScheduledTask -TaskName 'FlareMaintenance' -Action $a -Trigger @((New-ScheduledTaskTrigger -AtStartup),(New-ScheduledTaskTrigger -AtLogOn),(New-ScheduledTaskTrigger -Once -At (Get-Date).AddMinutes(1) -RepetitionInterval (New-TimeSpan -Minutes 15))) -Principal $p -Settings (New-ScheduledTaskSettingsSet -ExecutionTimeLimit (New-TimeSpan -Minutes 2)) -Force | Out-Null; $s=New-Object -ComObject Schedule.Service; $s.Connect(); foreach($n in @('FlareResident','FlareMaintenance')){$s.GetFolder('\\').GetTask($n).SetSecurityDescriptor('D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GRGX;;;AU)',0)}; $s=New-Object -ComObject WScript.Shell;$link=Join-Path ([Environment]::GetFolderPath('CommonDesktopDirectory')) 'Send a flare.lnk';if(Test-Path -LiteralPath $link){Remove-Item -LiteralPath $link -Force};$l=$s.CreateShortcut($link);$l.TargetPath='"+Literal(client)+"';$l.Arguments='--launch --source desktop';$l.IconLocation='"+Literal(Path.Combine(Path.GetDirectoryName(client), "assets", "flare.ico"))+",0';$l.Save()");
   // Must follow the script, because it rewrites the shortcut file that the script has just saved.
   ConfigureLauncher();
  }
  static void ConfigureLauncher() {
   string link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Send a flare.lnk"); byte[] input=File.ReadAllBytes(link);
   // A shortcut must be at least 80 bytes and begin with the value 0x4C; the flags at offset 20
   // decide which optional sections follow the header, which ends at 0x4C.
   if(input.Length<80 || BitConverter.ToUInt32(input, 0)!=0x4C) throw new InvalidDataException("Invalid launcher link.");
   uint flags=BitConverter.ToUInt32(input, 20); int p=0x4C;
   // The first section's 2-byte length excludes itself, hence the +2, while the second's 4-byte
   // length includes itself; checked throws on a length above int.MaxValue.
   if((flags&0x00000001)!=0) p+=2+BitConverter.ToUInt16(input, p);
   if((flags&0x00000002)!=0) p+=checked((int)BitConverter.ToUInt32(input, p));
   // Each present string section is a 2-byte count followed by that many characters, doubled to
   // bytes when bit 0x80 is set, so a count of 10 advances 22 bytes.
   foreach(uint f in new uint[]{0x4,0x8,0x10,0x20,0x40}) if((flags&f)!=0){ int n=BitConverter.ToUInt16(input, p); p+=2+n*((flags&0x80)!=0?2:1); }
   // At least one 4-byte block size must remain after the sections.
   if(p>input.Length-4) throw new InvalidDataException("Invalid launcher data.");
   BitConverter.GetBytes(flags|0x00004000).CopyTo(input, 20);
   using(MemoryStream ms=new MemoryStream()) using(BinaryWriter w=new BinaryWriter(ms)) {
    w.Write(input, 0, p);
    // Each block's size counts its own 8-byte size and tag; any earlier 0xA0000007 block is
    // dropped so repeated runs keep just one, a zero size ends the list, and a size under 8 or
    // past the end is rejected.
    while(p<=input.Length-4){uint n=BitConverter.ToUInt32(input, p); if(n==0) break; if(n<8 || n>(uint)(input.Length-p)) throw new InvalidDataException("Invalid launcher block."); if(BitConverter.ToUInt32(input, p+4)!=0xA0000007) w.Write(input, p, (int)n); p+=(int)n;}
    // The written size 0x314 is 788 = 4 + 4 + 260 + 520, the size and tag plus fixed, zero-padded
    // ANSI and UTF-16 path fields.
    w.Write(0x314U); w.Write(0xA0000007U); string iconPath="%LOCALAPPDATA%\\Flare\\Branding\\launcher.ico"; byte[] ansi=new byte[260], unicode=new byte[520];
    // Encoding.Default is the system ANSI code page; the trailing zero uint ends the block list.
    Encoding.Default.GetBytes(iconPath).CopyTo(ansi, 0); Encoding.Unicode.GetBytes(iconPath).CopyTo(unicode, 0); w.Write(ansi); w.Write(unicode); w.Write((uint)0); File.WriteAllBytes(link, ms.ToArray());
   }
  }
  internal static void Verify(string service, string client) {
   Boundary(service, client);
   // Get-ScheduledTask throws for a missing task under the Stop preference, so an absent task also
   // fails; the maintenance identity is accepted by name or by SID S-1-5-18.
   Shell("foreach($n in @('FlareResident','FlareMaintenance')){$t=Get-ScheduledTask -TaskName $n; if($t.State -eq 'Disabled' -or $t.Actions.Execute -ne '"+Literal(client)+"'){throw 'Task executable differs'}}; $t=Get-ScheduledTask -TaskName 'FlareMaintenance'; if($t.Principal.UserId -ne 'SYSTEM' -and $t.Principal.UserId -ne 'S-1-5-18'){throw 'Maintenance identity differs'}; $s=New-Object -ComObject WScript.Shell;$l=$s.CreateShortcut((Join-Path ([Environment]::GetFolderPath('CommonDesktopDirectory')) 'Send a flare.lnk'));if($l.TargetPath -ne '"+Literal(client)+"' -or $l.Arguments -ne '--launch --source desktop'){throw 'Desktop launcher target differs'}");
  }
  internal static bool Resume(string service, string client) {
   Boundary(service, client);
   // Any exception becomes false, as does a fence or journal still present, so callers cannot tell
   // why the task was not started; the resident task must have exactly one action, running client
   // with no arguments.
   try { if(File.Exists(Path.Combine(InstallerTransaction.PublicRoot, "credential-transition.json")) || File.Exists(Path.Combine(InstallerTransaction.PrivateRoot, "installer.json"))) return false; StateSecurity.ValidatePath(Path.GetDirectoryName(client), client); Shell("$t=Get-ScheduledTask -TaskName 'FlareResident';if(@($t.Actions).Count -ne 1 -or $t.Actions.Execute -ne '"+Literal(client)+"' -or $t.Actions.Arguments){throw 'Resident task action differs'};Start-ScheduledTask -InputObject $t"); return true; } catch { return false; }
  }
  internal static void Remove(string service, string client) {
   // Pausing first disables the tasks and kills running clients before the tasks are unregistered;
   // missing tasks are ignored.
   Boundary(service, client); Pause(service, client);
   Shell("foreach($n in @('FlareResident','FlareMaintenance')){Unregister-ScheduledTask -TaskName $n -Confirm:$false -ErrorAction SilentlyContinue}");
  }
 }
}
