/*
 * Guards a state directory tree so that only SYSTEM and Administrators can change it. Prepare and
 * EnsureDirectory create directories with a protected ACL, and ValidatePath checks an existing
 * path before it is used. The checks share the same rules: no reparse points, owners limited to
 * SYSTEM or Administrators (and TrustedInstaller for parents), no allow rule that grants change
 * rights to anyone else, and files with exactly one hard link. A failure throws IOException or
 * UnauthorizedAccessException and leaves the entry as it is.
 */
using System; using System.IO; using System.Security.AccessControl; using System.Security.Principal; using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace Flare {
 public static class StateSecurity {
  static readonly SecurityIdentifier SystemSid=new SecurityIdentifier("S-1-5-18");
  static readonly SecurityIdentifier AdminSid=new SecurityIdentifier("S-1-5-32-544");
  /// <summary>
  /// Both callers ask for owners and rules as SecurityIdentifier, so the comparison is SID to SID
  /// against SYSTEM and built-in Administrators.
  /// </summary>
  static bool Trusted(IdentityReference owner){return owner.Equals(SystemSid)||owner.Equals(AdminSid);}
  /// <summary>
  /// Sequential layout mirrors the Win32 BY_HANDLE_FILE_INFORMATION record. Only links is read, but
  /// every field must stay in order for the native call to fill it correctly.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct FileInformation{internal uint attributes;internal System.Runtime.InteropServices.ComTypes.FILETIME creation,access,write;internal uint volume,sizeHigh,sizeLow,links,indexHigh,indexLow;}
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle handle,out FileInformation information);
  /// <summary>
  /// First stage of Validate: rejects a reparse point, an owner other than SYSTEM or
  /// Administrators, or a file with a link count other than one. It then returns the ACL so the
  /// caller can examine its rules.
  /// </summary>
  static FileSystemSecurity Inspect(string path,bool directory){
   if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Flare state cannot contain redirected paths.");
   FileSystemSecurity acl=directory?(FileSystemSecurity)Directory.GetAccessControl(path):File.GetAccessControl(path);
   if(!Trusted(acl.GetOwner(typeof(SecurityIdentifier))))throw new UnauthorizedAccessException("Flare state is owned by an untrusted account. Remove it before installing.");
   // The file is opened with read, write and delete sharing so the check does not block other
   // holders. A failed native call is rejected the same way as an extra link.
   if(!directory)using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){FileInformation info;if(!GetFileInformationByHandle(stream.SafeFileHandle,out info)||info.links!=1)throw new IOException("Flare state files cannot have additional hard links.");}
   return acl;}
  static DirectorySecurity DirectoryAcl(){
   // Administrators own the directory, and SetAccessRuleProtection(true,false) cuts off and
   // discards inherited rules, so only the three rules added here remain.
   DirectorySecurity acl=new DirectorySecurity();acl.SetOwner(AdminSid);acl.SetAccessRuleProtection(true,false);
   foreach(SecurityIdentifier sid in new[]{SystemSid,AdminSid})acl.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   // Users get read and execute only, and container and object inheritance carry these rules to
   // new children; Validate accepts this because none of the rules grants a write right.
   acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   return acl;}
  static void Validate(string path,bool directory){
   FileSystemSecurity acl=Inspect(path,directory);
   // Inherited and explicit rules are both checked, and deny rules are ignored. Example: a Users
   // rule of ReadAndExecute passes, but Users with Modify includes WriteData and throws.
   foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&(FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership))!=0&&!Trusted(rule.IdentityReference))throw new UnauthorizedAccessException("Flare state permits changes by an untrusted account.");
  }
  static void SecureTree(string path){
   // Validation runs before the new ACL is written, so an entry that another account already owns
   // or can write is rejected rather than silently reset.
   bool directory=Directory.Exists(path);Validate(path,directory);
   // After the ACL is replaced, the directory is validated again and each child goes through the
   // same steps. Inspect rejects reparse points first, so the recursion does not follow a link out
   // of the tree.
   if(directory){Directory.SetAccessControl(path,DirectoryAcl());Validate(path,true);foreach(string child in Directory.GetFileSystemEntries(path))SecureTree(child);}
   else{FileSecurity acl=new FileSecurity();acl.SetOwner(AdminSid);acl.SetAccessRuleProtection(true,false);foreach(SecurityIdentifier sid in new[]{SystemSid,AdminSid})acl.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,AccessControlType.Allow));acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"),FileSystemRights.ReadAndExecute,AccessControlType.Allow));File.SetAccessControl(path,acl);Validate(path,false);}
  }
  /// <summary>
  /// Parents are checked before anything is created, and an existing root must already pass
  /// Validate. CreateDirectory leaves an existing directory unchanged, so SecureTree then rewrites
  /// the root and everything under it.
  /// </summary>
  public static void Prepare(string root){root=Path.GetFullPath(root);RejectRedirectedParents(root);FileAttributes attrs;if(Existing(root,out attrs))Validate(root,true);Directory.CreateDirectory(root,DirectoryAcl());SecureTree(root);}
  /// <summary>
  /// Only not-found errors count as absence; access denied and any other failure propagate to the
  /// caller.
  /// </summary>
  static bool Existing(string path,out FileAttributes attributes){try{attributes=File.GetAttributes(path);return true;}catch(FileNotFoundException){attributes=0;return false;}catch(DirectoryNotFoundException){attributes=0;return false;}}
  static void RejectRedirectedParents(string path){
   // Parents owned by TrustedInstaller, the owner of the Windows folders, or granting it rights, are
   // accepted as well as SYSTEM and Administrators.
   SecurityIdentifier trustedInstaller=new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
   // Walks from the immediate parent up to the volume root, where GetDirectoryName returns null;
   // the path itself is left to Validate.
   for(string parent=Path.GetDirectoryName(path);!string.IsNullOrEmpty(parent);parent=Path.GetDirectoryName(parent)){
    if((File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new IOException("Flare state cannot use redirected parent paths.");
    DirectorySecurity acl=Directory.GetAccessControl(parent);IdentityReference owner=acl.GetOwner(typeof(SecurityIdentifier));
    if(!Trusted(owner)&&!owner.Equals(trustedInstaller))throw new UnauthorizedAccessException("Flare state has an untrusted parent owner.");
    // Rules marked InheritOnly do not apply to the parent itself and are skipped. WriteData is not
    // in the mask, so a parent where other users may create entries still passes; only rights to
    // delete, change permissions or take ownership fail.
    foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&(rule.PropagationFlags&PropagationFlags.InheritOnly)==0&&(rule.FileSystemRights&(FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership))!=0&&!Trusted(rule.IdentityReference)&&!rule.IdentityReference.Equals(trustedInstaller))throw new UnauthorizedAccessException("Flare state has a replaceable parent directory.");
   }
  }
  public static void ValidatePath(string root,string path){
   // Trimming the trailing separator makes C:\State\ and C:\State compare alike.
   string rootPath=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);path=Path.GetFullPath(path);
   // Requiring the separator after the root keeps sibling folders out: with root C:\State,
   // C:\State\a passes but C:\StateOld\a is refused.
   if(!path.Equals(rootPath,StringComparison.OrdinalIgnoreCase)&&!path.StartsWith(rootPath+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Path is outside Flare state.");
   // After GetFullPath, a colon in the part below the root marks a stream name such as
   // data:stream.
   if(path.Substring(rootPath.Length).IndexOf(':')>=0)throw new IOException("Alternate streams are not Flare state files.");
   RejectRedirectedParents(rootPath);Validate(rootPath,true);string current=rootPath;
   foreach(string part in path.Substring(rootPath.Length).TrimStart(Path.DirectorySeparatorChar).Split(new[]{Path.DirectorySeparatorChar},StringSplitOptions.RemoveEmptyEntries)){
    // Components are checked from the root downward, and the walk stops at the first missing one.
    // A path that does not exist yet therefore passes once its existing ancestors do.
    current=Path.Combine(current,part);FileAttributes attrs;if(!Existing(current,out attrs))return;Validate(current,(attrs&FileAttributes.Directory)!=0);
   }
  }
  /// <summary>
  /// The second check covers the directories that CreateDirectory just made, which the first call
  /// stopped short of.
  /// </summary>
  public static void EnsureDirectory(string root,string path){ValidatePath(root,path);Directory.CreateDirectory(path,DirectoryAcl());ValidatePath(root,path);}
 }
}
