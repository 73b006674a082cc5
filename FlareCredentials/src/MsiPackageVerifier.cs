/*
 * Checks that an installer package matches a paired update manifest, then returns its product
 * code. Verify validates the package path, passes the raw bytes to the manifest, and then compares
 * properties, file versions, directories, the service, custom actions, action order, lock
 * permissions and the summary template with fixed values. Each lookup goes through One, and any
 * mismatch or failed MSI call throws InvalidDataException.
 */
using System; using System.IO; using System.Runtime.InteropServices; using System.Text;
namespace Flare.Credentials {
 internal static class MsiPackageVerifier {
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiOpenDatabase(string path,IntPtr mode,out uint database);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiDatabaseOpenView(uint database,string sql,out uint view);
  [DllImport("msi.dll")] static extern uint MsiViewExecute(uint view,uint record);
  [DllImport("msi.dll")] static extern uint MsiViewFetch(uint view,out uint record);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiRecordGetString(uint record,uint field,StringBuilder value,ref uint count);
  [DllImport("msi.dll")] static extern uint MsiCloseHandle(uint handle);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiGetSummaryInformation(uint database,string path,uint updateCount,out uint summary);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] static extern uint MsiSummaryInfoGetProperty(uint summary,uint property,out uint type,out int integer,IntPtr time,StringBuilder value,ref uint count);
  static void Check(bool ok){if(!ok)throw new InvalidDataException("Paired MSI identity or transaction policy differs.");}
  /// <summary>
  /// Returns field 1 of the single row that sql yields. A second fetch must return 259 instead of
  /// another row, so both an empty result and extra rows throw. Handles are closed in reverse order
  /// whichever step fails.
  /// </summary>
  static string One(uint database,string sql){uint view=0,record=0,extra=0;try{
   Check(MsiDatabaseOpenView(database,sql,out view)==0&&MsiViewExecute(view,0)==0&&MsiViewFetch(view,out record)==0);
   // The call gets 4095 of the 4096 chars in the buffer and must succeed with a reported length
   // that fits.
   StringBuilder value=new StringBuilder(4096);uint count=4095;Check(MsiRecordGetString(record,1,value,ref count)==0&&count<=4095);
   Check(MsiViewFetch(view,out extra)==259);return value.ToString();
  }finally{if(extra!=0)MsiCloseHandle(extra);if(record!=0)MsiCloseHandle(record);if(view!=0)MsiCloseHandle(view);}}
  static void Is(uint database,string sql,string expected){Check(One(database,sql)==expected);}
  /// <summary>
  /// Using the package's own folder as root checks that folder and every parent before the file is
  /// read.
  /// </summary>
  internal static string Verify(string path,PairedUpdateManifest manifest){StateSecurity.ValidatePath(Path.GetDirectoryName(path),path);
   byte[] raw=File.ReadAllBytes(path);manifest.Verify(raw);Version v=new Version(manifest.version);
   Check(v.Major<=255&&v.Minor<=255&&v.Revision<=99&&v.Build*100+v.Revision<=65535);uint database=0,sum=0;try{
    Check(MsiOpenDatabase(path,IntPtr.Zero,out database)==0);
    Is(database,"SELECT `Value` FROM `Property` WHERE `Property`='ProductName'","Flare");
    Is(database,"SELECT `Value` FROM `Property` WHERE `Property`='Manufacturer'","Flare");
    Is(database,"SELECT `Value` FROM `Property` WHERE `Property`='UpgradeCode'","{1EDEB8D7-9407-4463-8AC5-84B7F3D72D15}");
    Is(database,"SELECT `Value` FROM `Property` WHERE `Property`='ProductVersion'",string.Format("{0}.{1}.{2}",v.Major,v.Minor,v.Build*100+v.Revision));
    Is(database,"SELECT `Value` FROM `Property` WHERE `Property`='ALLUSERS'","1");
    Is(database,"SELECT `Value` FROM `Property` WHERE `Property`='FLARE_AUTH_PROTOCOL'","2");
    // File versions are compared with the full manifest string, not the packed form.
    foreach (string file in new string[]{"FlareExe","BrokerExe"}) Is(database,"SELECT `Version` FROM `File` WHERE `File`='"+file+"'",manifest.version);
    foreach (string component in new string[]{"App","CredentialBroker"}) Is(database,"SELECT `Directory_` FROM `Component` WHERE `Component`='"+component+"'","INSTALLFOLDER");
    Is(database,"SELECT `DefaultDir` FROM `Directory` WHERE `Directory`='INSTALLFOLDER'","Flare");
    Is(database,"SELECT `Directory_Parent` FROM `Directory` WHERE `Directory`='INSTALLFOLDER'","ProgramFiles64Folder");
    Is(database,"SELECT `Name` FROM `ServiceInstall`","FlareCredentialBroker");Is(database,"SELECT `ServiceType` FROM `ServiceInstall`","16");
    Is(database,"SELECT `StartType` FROM `ServiceInstall`","2");Is(database,"SELECT `StartName` FROM `ServiceInstall`","LocalSystem");
    // A Cabinet name that starts with # refers to a cabinet stored inside the package.
    Check(One(database,"SELECT `Cabinet` FROM `Media`").StartsWith("#",StringComparison.Ordinal));
    foreach (string action in new string[]{"ProductPrepare","ProductBootstrap","ProductRemovePrepare"}) Is(database,"SELECT `Type` FROM `CustomAction` WHERE `Action`='"+action+"'","11265");
    Is(database,"SELECT `Type` FROM `CustomAction` WHERE `Action`='ProductRollback'","11521");Is(database,"SELECT `Type` FROM `CustomAction` WHERE `Action`='ProductQuiesceRollback'","11521");
    foreach (string action in new string[]{"ProductCommit","ProductRemoveCommit"}) Is(database,"SELECT `Type` FROM `CustomAction` WHERE `Action`='"+action+"'","11777");
    int cleanup=int.Parse(One(database,"SELECT `Sequence` FROM `InstallExecuteSequence` WHERE `Action`='RemoveExistingProducts'"));
    int execute=int.Parse(One(database,"SELECT `Sequence` FROM `InstallExecuteSequence` WHERE `Action`='InstallExecute'"));
    int finish=int.Parse(One(database,"SELECT `Sequence` FROM `InstallExecuteSequence` WHERE `Action`='InstallFinalize'"));
    // RemoveExistingProducts must be sequenced strictly between InstallExecute and
    // InstallFinalize.
    Check(cleanup>execute&&cleanup<finish);
    // The SDDL gives both executables the rules StateSecurity applies to files: Administrators as
    // owner, a protected DACL, full access for SYSTEM and Administrators, and read and execute for
    // Users.
    Is(database,"SELECT `SDDLText` FROM `MsiLockPermissionsEx` WHERE `LockObject`='FlareExe'","O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FRFX;;;BU)");
    Is(database,"SELECT `SDDLText` FROM `MsiLockPermissionsEx` WHERE `LockObject`='BrokerExe'","O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FRFX;;;BU)");
    Check(MsiGetSummaryInformation(database,null,0,out sum)==0);StringBuilder template=new StringBuilder(256);uint length=255;uint type;int ignored;
    // Summary property 7 must name the manifest's platform; any architecture other than arm64
    // expects x64.
    Check(MsiSummaryInfoGetProperty(sum,7,out type,out ignored,IntPtr.Zero,template,ref length)==0&&template.ToString()==(manifest.architecture=="arm64"?"Arm64;1033":"x64;1033"));
    // The code is returned only if it parses as a braced GUID.
    string code=One(database,"SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'");Guid parsed;Check(Guid.TryParseExact(code,"B",out parsed));return code;
   }finally{if(sum!=0)MsiCloseHandle(sum);if(database!=0)MsiCloseHandle(database);}}}}
