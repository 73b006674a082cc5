/*
 * Runs an MSI-driven install, upgrade, removal and rollback of the FlareCredentialBroker service
 * and its client, always as SYSTEM. InstallerTransaction.Run is the entry point: it checks the
 * caller and fields, then acts on an action string. It keeps a JSON journal, installer.json, in
 * the private root whose phase moves from prepared through enrolling to confirmed. A fence file in
 * the public root marks a transition in progress and makes InstallerTasks.Resume refuse to start
 * the client. InstallerTasks drives PowerShell to pause, register, verify, start and remove the
 * two scheduled tasks and the desktop shortcut.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Flare.Credentials
{
    internal static class InstallerTasks
    {
        /// <summary>
        /// Every InstallerTasks entry point calls this first. It throws unless the process runs as
        /// SYSTEM, the service name is exactly FlareCredentialBroker, and client is one of the two
        /// known Flare.exe paths, so no other path ever reaches a PowerShell script.
        /// </summary>
        private static void Boundary(string service, string client)
        {
            if (!System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem ||
                service != "FlareCredentialBroker" ||
                (client != InstallerTransaction.Client && client != InstallerTransaction.RepairClient))
            {
                throw new UnauthorizedAccessException("Invalid production task scope.");
            }
        }

        private static void Shell(string script)
        {
            // The script is prefixed with ErrorActionPreference Stop, so any cmdlet error ends the
            // script with a nonzero exit code. It is encoded as UTF-16LE and then Base64, the form
            // -EncodedCommand expects, which avoids quoting problems on the command line.
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(powershell, "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop'; " + script))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            try
            {
                System.Text.StringBuilder errors = new System.Text.StringBuilder();
                // Standard output is read and discarded so the redirected pipe cannot fill and
                // block the child process.
                process.OutputDataReceived += delegate { };
                // Error lines arrive on thread-pool threads, hence the lock. Text is capped at
                // 2000 characters in total: with 1990 already held, only the first 10 characters
                // of the next line are kept.
                process.ErrorDataReceived += delegate(object sender, System.Diagnostics.DataReceivedEventArgs value)
                {
                    if (value.Data != null)
                    {
                        lock (errors)
                        {
                            if (errors.Length < 2000) errors.Append(value.Data.Substring(0, Math.Min(value.Data.Length, 2000 - errors.Length)));
                        }
                    }
                };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // After 30 seconds the process is killed and the call throws, so a hung script
                // cannot stall the transaction.
                if (!process.WaitForExit(30000)) { process.Kill(); throw new IOException("Task coordinator timeout."); }
                // The parameterless wait also waits for the asynchronous output handlers to drain
                // before the exit code is read.
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException("Task coordination failed.");
            }
            finally
            {
                if (process != null) process.Dispose();
            }
        }

        /// <summary>
        /// Disables and stops both scheduled tasks when present, then kills every running Flare.exe
        /// whose executable path equals client, waiting up to 5 seconds for each. The tasks stay
        /// disabled until Configure registers them again.
        /// </summary>
        internal static void Pause(string service, string client)
        {
            Boundary(service, client);
            Shell("foreach($n in @('FlareResident','FlareMaintenance')){if(Get-ScheduledTask -TaskName $n -ErrorAction SilentlyContinue){Disable-ScheduledTask -TaskName $n | Out-Null; Stop-ScheduledTask -TaskName $n}}; Get-CimInstance Win32_Process -Filter \"Name='Flare.exe'\" | Where-Object { $_.ExecutablePath -eq '" + client + "' } | ForEach-Object { $p=Get-Process -Id $_.ProcessId; $p.Kill(); $p.WaitForExit(5000) | Out-Null }");
        }

        internal static void Configure(string service, string client)
        {
            ConfigureCore(service, client);
        }

        /// <summary>
        /// Registers FlareResident for the built-in Users group at each logon with no time limit.
        /// Registers FlareMaintenance as SYSTEM with --maintenance at startup, at logon and every
        /// 15 minutes from one minute after now, each run capped at 2 minutes. It then sets both
        /// tasks' security descriptors through the Task Scheduler COM object and recreates the
        /// public desktop shortcut. ConfigureLauncher edits that shortcut file, so it must run
        /// after the script has saved it.
        /// </summary>
        private static void ConfigureCore(string service, string client)
        {
            Boundary(service, client);
            // Client is checked against its own directory before its path is placed into the
            // script text.
            StateSecurity.ValidatePath(Path.GetDirectoryName(client), client);
            Shell("$a=New-ScheduledTaskAction -Execute '" + client + "' ; $p=New-ScheduledTaskPrincipal -GroupId 'S-1-5-32-545' -RunLevel Limited; Register-ScheduledTask -TaskName 'FlareResident' -Action $a -Trigger (New-ScheduledTaskTrigger -AtLogOn) -Principal $p -Settings (New-ScheduledTaskSettingsSet -ExecutionTimeLimit ([TimeSpan]::Zero)) -Force | Out-Null; $a=New-ScheduledTaskAction -Execute '" + client + "' -Argument '--maintenance'; $p=New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest; Register-ScheduledTask -TaskName 'FlareMaintenance' -Action $a -Trigger @((New-ScheduledTaskTrigger -AtStartup),(New-ScheduledTaskTrigger -AtLogOn),(New-ScheduledTaskTrigger -Once -At (Get-Date).AddMinutes(1) -RepetitionInterval (New-TimeSpan -Minutes 15))) -Principal $p -Settings (New-ScheduledTaskSettingsSet -ExecutionTimeLimit (New-TimeSpan -Minutes 2)) -Force | Out-Null; $s=New-Object -ComObject Schedule.Service; $s.Connect(); foreach($n in @('FlareResident','FlareMaintenance')){$s.GetFolder('\\').GetTask($n).SetSecurityDescriptor('D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GRGX;;;AU)',0)}; $s=New-Object -ComObject WScript.Shell;$link=Join-Path ([Environment]::GetFolderPath('CommonDesktopDirectory')) 'Send a flare.lnk';if(Test-Path -LiteralPath $link){Remove-Item -LiteralPath $link -Force};$l=$s.CreateShortcut($link);$l.TargetPath='" + client + "';$l.Arguments='--launch --source desktop';$l.IconLocation='" + Path.Combine(Path.GetDirectoryName(client), "assets", "flare.ico") + ",0';$l.Save()");
            ConfigureLauncher();
        }

        /// <summary>
        /// Parses the shortcut as a Shell Link binary. It walks past the fixed header, the optional
        /// ID list, the link info and the string data to reach the extra data blocks. It sets the
        /// header flag 0x4000, drops any existing block with signature 0xA0000007 and appends one
        /// new block holding ANSI and UTF-16 copies of an environment-variable icon path.
        /// </summary>
        private static void ConfigureLauncher()
        {
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Send a flare.lnk");
            byte[] bytes = File.ReadAllBytes(shortcut);
            // The file must be at least 80 bytes long, and its first 32-bit value must be 0x4C,
            // the header size. The fixed header ends at offset 76.
            if (bytes.Length < 80 || BitConverter.ToUInt32(bytes, 0) != 0x4C) throw new InvalidDataException("Invalid launcher link.");
            uint flags = BitConverter.ToUInt32(bytes, 20); int position = 76;
            // Flag bit 1 means an ID list follows, preceded by its 16-bit size. A size of 20 moves
            // position from 76 to 98.
            if ((flags & 1) != 0) position += 2 + BitConverter.ToUInt16(bytes, position);
            // Flag bit 2 means link info follows, whose first 32-bit value is its total size. The
            // checked cast throws OverflowException above int.MaxValue.
            if ((flags & 2) != 0) position += checked((int)BitConverter.ToUInt32(bytes, position));
            // Each of the five optional string-data entries starts with a 16-bit character count.
            // Characters take 2 bytes when flag 128 is set, otherwise 1, so 10 Unicode characters
            // advance position by 22.
            foreach (uint mask in new uint[] { 4, 8, 16, 32, 64 }) if ((flags & mask) != 0) { int charCount = BitConverter.ToUInt16(bytes, position); position += 2 + charCount * ((flags & 128) != 0 ? 2 : 1); }
            // At least one 4-byte block size must remain after the string data.
            if (position > bytes.Length - 4) throw new InvalidDataException("Invalid launcher data.");
            // The flags are patched in the in-memory copy before the header bytes are written out.
            BitConverter.GetBytes(flags | 0x4000).CopyTo(bytes, 20);
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter output = new BinaryWriter(buffer))
            {
                output.Write(bytes, 0, position);
                // Each block starts with a 32-bit size and a 32-bit signature. A size of 0 is the
                // terminal block, and anything after it is dropped.
                while (position <= bytes.Length - 4)
                {
                    uint size = BitConverter.ToUInt32(bytes, position);
                    // A size of at least 8 guarantees the loop always advances, and a size past
                    // the end of the file is rejected.
                    if (size == 0) break; if (size < 8 || size > bytes.Length - position) throw new InvalidDataException("Invalid launcher block.");
                    if (BitConverter.ToUInt32(bytes, position + 4) != 0xA0000007u) output.Write(bytes, position, (int)size);
                    position += (int)size;
                }
                // 0x314 is 788 bytes: 8 for size and signature, 260 for the ANSI path and 520 for
                // the UTF-16 path.
                output.Write((uint)0x314);
                output.Write(0xA0000007u);
                string iconPath = @"%LOCALAPPDATA%\Flare\Branding\launcher.ico";
                // The buffers have fixed widths and are zero-padded. Encoding.Default is the
                // system ANSI code page.
                byte[] ansiIcon = new byte[260]; byte[] iconUtf16 = new byte[520];
                System.Text.Encoding.Default.GetBytes(iconPath).CopyTo(ansiIcon, 0);
                System.Text.Encoding.Unicode.GetBytes(iconPath).CopyTo(iconUtf16, 0);
                // The trailing zero is the terminal block that ends the extra data list.
                output.Write(ansiIcon); output.Write(iconUtf16); output.Write((uint)0);
                File.WriteAllBytes(shortcut, buffer.ToArray());
            }
        }

        /// <summary>
        /// Throws unless both tasks are enabled and execute client, the maintenance task runs as
        /// SYSTEM by name or by SID, and the desktop shortcut targets client with the expected
        /// arguments.
        /// </summary>
        internal static void Verify(string service, string client)
        {
            Boundary(service, client);
            Shell("foreach($n in @('FlareResident','FlareMaintenance')){$t=Get-ScheduledTask -TaskName $n; if($t.State -eq 'Disabled' -or $t.Actions.Execute -ne '" + client + "'){throw 'Task executable differs'}}; $t=Get-ScheduledTask -TaskName 'FlareMaintenance'; if($t.Principal.UserId -ne 'SYSTEM' -and $t.Principal.UserId -ne 'S-1-5-18'){throw 'Maintenance identity differs'}; $s=New-Object -ComObject WScript.Shell;$l=$s.CreateShortcut((Join-Path ([Environment]::GetFolderPath('CommonDesktopDirectory')) 'Send a flare.lnk'));if($l.TargetPath -ne '" + client + "' -or $l.Arguments -ne '--launch --source desktop'){throw 'Desktop launcher target differs'}");
        }

        /// <summary>
        /// Boundary runs outside the try, so a scope failure throws. Any other failure, including a
        /// script throw, returns false instead.
        /// </summary>
        internal static bool Resume(string service, string client)
        {
            Boundary(service, client);
            try
            {
                // The fence or the journal exists while a transaction is open, so the resident
                // task is not started then. Commit removes both before calling this.
                if (File.Exists(Path.Combine(InstallerTransaction.PublicRoot, "credential-transition.json")) ||
                    File.Exists(Path.Combine(InstallerTransaction.PrivateRoot, "installer.json")))
                    return false;
                StateSecurity.ValidatePath(Path.GetDirectoryName(client), client);
                // Starts the resident task only when it has exactly one action, running client
                // with no arguments.
                Shell("$t=Get-ScheduledTask -TaskName 'FlareResident';if(@($t.Actions).Count -ne 1 -or $t.Actions.Execute -ne '" + client + "' -or $t.Actions.Arguments){throw 'Resident task action differs'};Start-ScheduledTask -InputObject $t");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Pauses first so no task or client process is running while the tasks are unregistered.
        /// SilentlyContinue keeps an absent task from failing the call.
        /// </summary>
        internal static void Remove(string service, string client)
        {
            Boundary(service, client);
            Pause(service, client);
            Shell("foreach($n in @('FlareResident','FlareMaintenance')){Unregister-ScheduledTask -TaskName $n -Confirm:$false -ErrorAction SilentlyContinue}");
        }
    }

    internal static class InstallerTransaction
    {
        /// <summary>
        /// Holds the name of the step currently running in Run and keeps its last value when an
        /// exception escapes.
        /// </summary>
        internal static string Stage = "boundary";
        internal static readonly string PublicRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Flare");
        internal static readonly string PrivateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FlareCredential");
        internal static readonly string Client = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Flare", "Flare.exe");
        internal static readonly string Broker = BrokerLocator.Installed;
        /// <summary>
        /// The repair copies of client and broker live under the public root, and rollback can fall
        /// back to them.
        /// </summary>
        internal static readonly string RepairRoot = Path.Combine(PublicRoot, "credential-repair");
        internal static readonly string RepairClient = Path.Combine(RepairRoot, "Flare.exe");
        internal static readonly string RepairBroker = BrokerLocator.Recovery(PublicRoot);
        private static string StatePath { get { return Path.Combine(PrivateRoot, "installer.json"); } }
        private static string SettingsPath { get { return Path.Combine(PrivateRoot, "service.json"); } }
        private static string FencePath { get { return Path.Combine(PublicRoot, "credential-transition.json"); } }
        /// <summary>
        /// These limits bound parsing. File sizes are also checked against 65536 bytes before each
        /// read.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };

        private static void Require(bool ok) { if (!ok) throw new InvalidDataException("Protected MSI transaction boundary differs."); }

        /// <summary>
        /// Uses GetAttributes, so a directory also counts as existing. Errors other than the two
        /// not-found cases, such as access denied, propagate instead of reading as absent.
        /// </summary>
        private static bool Exists(string path)
        {
            try { File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        /// <summary>
        /// Loads and checks the journal. Prepare writes five keys (protocol, mode, previous, phase,
        /// product) plus haloCompanyName when it is non-empty, so the count must be 6 with the name
        /// and 5 without. The name must also survive CompanyName unchanged.
        /// </summary>
        private static Dictionary<string, object> State()
        {
            PrivateOwners.Validate(StatePath, false);
            Require(new FileInfo(StatePath).Length <= 65536);
            Dictionary<string, object> state = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(StatePath));
            Require(state != null && state.Count == (state.ContainsKey("haloCompanyName") ? 6 : 5) &&
                object.Equals(state["protocol"], 2));
            if (state.ContainsKey("haloCompanyName")) Require(state["haloCompanyName"] is string && EnrollmentBootstrap.CompanyName((string)state["haloCompanyName"]) == (string)state["haloCompanyName"] && (string)state["haloCompanyName"] != "");
            return state;
        }

        private static void Save(Dictionary<string, object> state)
        {
            ServiceSettings.Store(PrivateRoot, "installer.json", state);
        }

        /// <summary>
        /// Writes the transition marker that makes Resume refuse to start the client until
        /// ClearFence runs.
        /// </summary>
        private static void Fence()
        {
            StateSecurity.Prepare(PublicRoot);
            BrokerLocator.Write(PublicRoot, FencePath, System.Text.Encoding.ASCII.GetBytes("{\"authProtocol\":2,\"transition\":true}"));
        }

        private static void ClearFence()
        {
            StateSecurity.ValidatePath(PublicRoot, FencePath);
            if (Exists(FencePath)) File.Delete(FencePath);
        }

        /// <summary>
        /// The source must sit in its own directory and the destination under RepairRoot. An
        /// existing destination is overwritten, and Prepare runs on the repair root afterwards.
        /// </summary>
        private static void Copy(string source, string destination)
        {
            StateSecurity.ValidatePath(Path.GetDirectoryName(source), source);
            StateSecurity.ValidatePath(RepairRoot, destination);
            File.Copy(source, destination, true);
            StateSecurity.Prepare(RepairRoot);
        }

        /// <summary>
        /// InvalidOperationException, which ServiceController raises when the service is not
        /// installed, is swallowed. A stop that exceeds 15 seconds still throws from WaitForStatus.
        /// </summary>
        private static void Stop()
        {
            using (ServiceController service = new ServiceController("FlareCredentialBroker"))
            {
                try
                {
                    service.Refresh();
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    }
                }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Runs sc.exe with a 15-second limit and requires exit code 0. Output is drained and
        /// discarded.
        /// </summary>
        private static void Sc(string args)
        {
            using (System.Diagnostics.Process process = new System.Diagnostics.Process())
            {
                process.StartInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                process.OutputDataReceived += delegate { }; process.ErrorDataReceived += delegate { };
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                if (!process.WaitForExit(15000)) { try { process.Kill(); } catch { } throw new IOException("Service transaction timeout."); }
                Require(process.ExitCode == 0);
            }
        }

        private static void Start(string broker)
        {
            // Only the installed broker or its repair copy may be registered.
            Require(broker == Broker || broker == RepairBroker);
            StateSecurity.ValidatePath(Path.GetDirectoryName(broker), broker);
            bool exists = false;
            foreach (System.ServiceProcess.ServiceController existing in System.ServiceProcess.ServiceController.GetServices()) using (existing) if (existing.ServiceName == "FlareCredentialBroker") exists = true;
            // Uses config when the service already exists and create otherwise. The escaped quotes
            // keep a path with spaces intact in binPath as a single quoted executable path.
            Sc((exists ? "config " : "create ") + "FlareCredentialBroker binPath= \"\\\"" + broker + "\\\"\" start= auto obj= LocalSystem");
            // The descriptor gives full access to SYSTEM and Administrators, and only two narrow
            // rights to interactive users.
            Sc("sdset FlareCredentialBroker O:SYD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;CCLC;;;IU)");
            using (ServiceController service = new ServiceController("FlareCredentialBroker"))
            {
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                }
            }
        }

        /// <summary>
        /// Reloads service.json and requires 6 keys with enabled true and a 6-key connection using
        /// authProtocol 2. It then saves settings that point at the given client with a hash of its
        /// current bytes. Upgrade rebinds to Client and rollback to RepairClient.
        /// </summary>
        private static ServiceSettings Rebind(string client)
        {
            PrivateOwners.Validate(SettingsPath, false);
            Require(new FileInfo(SettingsPath).Length <= 65536);
            Dictionary<string, object> settings = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath));
            Require(settings != null && settings.Count == 6 && object.Equals(settings["enabled"], true));
            Dictionary<string, object> wire = settings["connection"] as Dictionary<string, object>;
            Require(wire != null && wire.Count == 6 && object.Equals(wire["authProtocol"], 2));
            // The casts throw InvalidCastException when a field has an unexpected type.
            PublicConnection connection = new PublicConnection(new Uri((string)wire["serverUrl"]), (string)wire["id"], (string)wire["installationId"], (string)wire["keyId"], (int)wire["keyGeneration"]);
            ServiceSettings updated = new ServiceSettings(PrivateRoot, (string)settings["keyName"], (string)settings["protection"], client, Wire.Hash(File.ReadAllBytes(client)), connection);
            updated.Save(); return updated;
        }

        /// <summary>
        /// Opens the device key and probes the connection. Any failure propagates, so the calling
        /// step stops before it records progress.
        /// </summary>
        private static void Confirm(ServiceSettings settings)
        {
            using (DeviceKey key = DeviceKey.Open(settings.keyName, settings.protection))
                CredentialRotation.Probe(key, settings.connection);
        }

        /// <summary>
        /// Reuses a stored id of 32 lowercase hex characters, or creates one. Guid "N" format
        /// yields exactly 32 lowercase hex characters, so a created id passes the regex on later
        /// runs.
        /// </summary>
        private static string Machine()
        {
            string machinePath = Path.Combine(PublicRoot, "enrollment-machine-id.txt");
            if (Exists(machinePath))
            {
                StateSecurity.ValidatePath(PublicRoot, machinePath); Require(new FileInfo(machinePath).Length <= 128);
                string value = File.ReadAllText(machinePath).Trim(); Require(Regex.IsMatch(value, @"\A[a-f0-9]{32}\z")); return value;
            }
            string created = Guid.NewGuid().ToString("N");
            machinePath = Path.Combine(PublicRoot, "enrollment-machine-id.txt"); StateSecurity.ValidatePath(PublicRoot, machinePath);
            File.WriteAllText(machinePath, created, System.Text.Encoding.ASCII); StateSecurity.Prepare(PublicRoot); return created;
        }

        /// <summary>
        /// fields holds the client path, the broker path, the server URL, a value passed to Setup,
        /// the protection kind ("tpm" or "software") and a braced product code. Valid fields and
        /// SYSTEM identity are checked before any action runs.
        /// </summary>
        internal static void Run(string action, string[] fields, TextReader secret, string haloCompanyName = null)
        {
            Stage = "boundary";
            Require(System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem && fields.Length == 6 && fields[0] == Client && fields[1] == Broker);
            haloCompanyName = EnrollmentBootstrap.CompanyName(haloCompanyName);
            Uri server = new Uri(fields[2]);
            // The object is discarded, so only its constructor's checks on server matter.
            new PublicConnection(server, new string('a', 32), new string('b', 32), new string('c', 64), 1);
            // The product code must be braces around 36 hex digits or hyphens. The positions of
            // the hyphens are not enforced.
            Require((fields[4] == "tpm" || fields[4] == "software") && Regex.IsMatch(fields[5], @"\A\{[A-Fa-f0-9-]{36}\}\z"));
            Stage = "protected-roots";
            // The PrivateOwners instance is discarded, so only its constructor's effects on the
            // private root matter.
            new PrivateOwners(PrivateRoot); StateSecurity.Prepare(PublicRoot); StateSecurity.EnsureDirectory(PublicRoot, RepairRoot);
            bool fresh = false;
            // An existing journal sets fresh when its mode is "new" and reconciles the stored
            // company name with the one passed in.
            if (Exists(StatePath)) { Dictionary<string, object> stored = State(); fresh = object.Equals(stored["mode"], "new"); string storedName = stored.ContainsKey("haloCompanyName") ? (string)stored["haloCompanyName"] : ""; haloCompanyName = EnrollmentBootstrap.RetainCompany(storedName, haloCompanyName); }
            if (action == "prepare" || action == "bootstrap")
            {
                Stage = "company-name-current-install";
                EnrollmentBootstrap.RequireNewCompanyEnrollment(Exists(SettingsPath), fresh, haloCompanyName);
                Stage = "protected-roots";
            }

            if (action == "rollback-quiesce")
            {
                // With no journal there is nothing to quiesce. Otherwise tasks for both client
                // paths are paused and the service stopped, and the journal is left in place.
                if (!Exists(StatePath)) return;
                InstallerTasks.Pause("FlareCredentialBroker", Client);
                InstallerTasks.Pause("FlareCredentialBroker", RepairClient);
                Stop(); return;
            }
            if (action == "prepare" || action == "remove-prepare")
            {
                // Only the first prepare writes the journal. A repeated prepare keeps it and still
                // fences and quiesces.
                if (!Exists(StatePath))
                {
                    string mode = "new", previous = "";
                    if (Exists(SettingsPath))
                    {
                        // An existing settings file makes this an upgrade (mode v2). Its raw text
                        // and copies of the binaries it used are kept for rollback.
                        ServiceSettings old = ServiceSettings.Load(PrivateRoot); Require(old.clientPath == Client || old.clientPath == RepairClient); mode = "v2";
                        previous = File.ReadAllText(SettingsPath);
                        Copy(old.clientPath, Path.Combine(RepairRoot, "previous.exe"));
                        Copy(old.clientPath == Client ? Broker : RepairBroker, Path.Combine(RepairRoot, "previous-broker.exe"));
                    }
                    else Require(!Exists(Path.Combine(PublicRoot, "connection.json")));
                    Stage = "journal";
                    Dictionary<string, object> prepared = new Dictionary<string, object> { { "protocol", 2 }, { "mode", mode }, { "previous", previous }, { "phase", "prepared" }, { "product", fields[5] } };
                    if (haloCompanyName != "") prepared["haloCompanyName"] = haloCompanyName;
                    Save(prepared);
                }
                Stage = "quiesce";
                // The fence goes up first so Resume refuses while tasks and service are stopped.
                // The final State call re-checks the journal.
                Fence(); InstallerTasks.Pause("FlareCredentialBroker", Client); InstallerTasks.Pause("FlareCredentialBroker", RepairClient); Stop(); State(); return;
            }
            if (action == "bootstrap")
            {
                // Client and broker must carry the expected assembly names and the same version.
                System.Reflection.AssemblyName clientAssembly = System.Reflection.AssemblyName.GetAssemblyName(Client), brokerAssembly = System.Reflection.AssemblyName.GetAssemblyName(Broker);
                Require(clientAssembly.Name == "Flare" && brokerAssembly.Name == "FlareCredentialBroker" && clientAssembly.Version == brokerAssembly.Version);
                Dictionary<string, object> state = State(); Copy(Client, RepairClient); Copy(Broker, RepairBroker); ServiceSettings settings;
                if (Exists(SettingsPath)) settings = Rebind(Client);
                else { state["phase"] = "enrolling"; Save(state); settings = BootstrapTransaction.Setup(server, Machine(), fields[3], Client, fields[4], PrivateRoot, PublicRoot, EnrollmentBootstrap.ReadKey(secret), haloCompanyName); }
                // Confirm runs before the broker is published and started. Phase confirmed is
                // saved only after every step succeeds, and commit requires it.
                Confirm(settings); BrokerLocator.Publish(PublicRoot, Broker); Start(Broker); InstallerTasks.Configure("FlareCredentialBroker", Client); InstallerTasks.Verify("FlareCredentialBroker", Client);
                state["phase"] = "confirmed"; Save(state); return;
            }
            if (action == "commit")
            {
                Dictionary<string, object> state = State(); Require(object.Equals(state["phase"], "confirmed")); Stage = "commit-confirm"; Confirm(ServiceSettings.Load(PrivateRoot));
                Stage = "commit-service"; Start(Broker); Stage = "commit-tasks"; InstallerTasks.Configure("FlareCredentialBroker", Client); InstallerTasks.Verify("FlareCredentialBroker", Client);
                string productPath = Path.Combine(PublicRoot, "msi-product.txt");
                // The fence and journal are removed before Resume because Resume refuses while
                // either exists. Its result is not checked.
                BrokerLocator.Write(PublicRoot, productPath, System.Text.Encoding.ASCII.GetBytes(fields[5])); ClearFence(); File.Delete(StatePath); Stage = "commit-resident"; InstallerTasks.Resume("FlareCredentialBroker", Client); return;
            }
            if (action == "remove-commit")
            {
                // A valid journal is required. The service and tasks go first, then the device key
                // named in the settings is deleted.
                State(); Stop(); InstallerTasks.Remove("FlareCredentialBroker", Client);
                if (Exists(SettingsPath)) { PrivateOwners.Validate(SettingsPath, false); Require(new FileInfo(SettingsPath).Length <= 65536); Dictionary<string, object> old = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath)); using (DeviceKey key = DeviceKey.Open((string)old["keyName"], (string)old["protection"])) key.Delete(); }
                foreach (string name in new[] { "connection.json", "credential-broker.json", "msi-product.txt" }) { string path = Path.Combine(PublicRoot, name); StateSecurity.ValidatePath(PublicRoot, path); if (Exists(path)) File.Delete(path); }
                // The private root is deleted recursively after its ownership is validated.
                ClearFence(); PrivateOwners.Validate(PrivateRoot, true); Directory.Delete(PrivateRoot, true); return;
            }
            if (action == "rollback")
            {
                // A rollback with no journal does nothing.
                if (!Exists(StatePath)) return;
                Dictionary<string, object> state = State(); Stop();
                if (object.Equals(state["mode"], "v2"))
                {
                    // previous is the service.json text saved at prepare, and it names the client
                    // the old install used.
                    string previous = (string)state["previous"]; Dictionary<string, object> oldSettings = Json.Deserialize<Dictionary<string, object>>(previous); string oldClient = (string)oldSettings["clientPath"];
                    Require(oldClient == Client || oldClient == RepairClient);
                    // Bootstrap overwrote the repair copies, so an install that ran from them gets
                    // the copies saved at prepare back. Rollback restores only if the binaries on
                    // disk are byte-identical to those copies.
                    if (oldClient == RepairClient) { Copy(Path.Combine(RepairRoot, "previous.exe"), RepairClient); Copy(Path.Combine(RepairRoot, "previous-broker.exe"), RepairBroker); }
                    Require(Wire.Hash(File.ReadAllBytes(oldClient)) == Wire.Hash(File.ReadAllBytes(Path.Combine(RepairRoot, "previous.exe"))));
                    Require(Wire.Hash(File.ReadAllBytes(oldClient == Client ? Broker : RepairBroker)) == Wire.Hash(File.ReadAllBytes(Path.Combine(RepairRoot, "previous-broker.exe"))));
                    // The old settings are written back, reloaded and confirmed before the old
                    // broker is published and started.
                    ServiceSettings.Store(PrivateRoot, "service.json", oldSettings); ServiceSettings settings = ServiceSettings.Load(PrivateRoot); Confirm(settings);
                    BrokerLocator.Publish(PublicRoot, oldClient == Client ? Broker : RepairBroker); Start(oldClient == Client ? Broker : RepairBroker); InstallerTasks.Configure("FlareCredentialBroker", oldClient); ClearFence(); File.Delete(StatePath); return;
                }
                // A new install that had enrolled is repointed at the repair copies. The journal
                // stays and the fence is rewritten with phase repair, so Resume keeps refusing.
                if (Exists(SettingsPath))
                {
                    ServiceSettings settings = Rebind(RepairClient); Confirm(settings); BootstrapTransaction.Publish(PublicRoot, settings.connection);
                    BrokerLocator.Publish(PublicRoot, RepairBroker); Start(RepairBroker); InstallerTasks.Configure("FlareCredentialBroker", RepairClient);
                    BrokerLocator.Write(PublicRoot, FencePath, System.Text.Encoding.ASCII.GetBytes("{\"authProtocol\":2,\"phase\":\"repair\"}"));
                    return;
                }
                // When bootstrap.json exists in the private root, the journal and fence are left
                // in place.
                if (Exists(Path.Combine(PrivateRoot, "bootstrap.json"))) return;
                if (Exists(Client)) InstallerTasks.Configure("FlareCredentialBroker", Client);
                ClearFence(); File.Delete(StatePath); return;
            }
            // Reached for any other action, after the validation and root preparation above have
            // already run.
            throw new InvalidDataException("Unsupported protected MSI operation.");
        }
    }
}
