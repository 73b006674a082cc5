/*
 * Reports the native CPU architecture as "arm64" or "x64" and throws for anything else. It first
 * asks IsWow64Process2 for the native machine of the current process. Where that export is
 * missing, the EntryPointNotFoundException handler falls back to GetNativeSystemInfo, which this
 * code maps only to "x64".
 */
namespace Flare.Credentials{using System;using System.Diagnostics;using System.IO;using System.Runtime.InteropServices;
static class NativeArchitecture{[DllImport("kernel32.dll",SetLastError=true)]static extern bool IsWow64Process2(IntPtr process,out ushort processMachine,out ushort nativeMachine);
[DllImport("kernel32.dll")]static extern void GetNativeSystemInfo(out SystemInfo info);
/// <summary>
/// An IOException from a failed IsWow64Process2 call is not caught here, so it escapes instead of
/// reaching the final error.
/// </summary>
internal static string Get(){try{ushort processMachine;ushort nativeMachine;if(!IsWow64Process2(Process.GetCurrentProcess().Handle,out processMachine,out nativeMachine))throw new IOException("Native architecture unavailable.");if(nativeMachine==0xAA64)return "arm64";if(nativeMachine==0x8664)return "x64";}catch(EntryPointNotFoundException){SystemInfo info;GetNativeSystemInfo(out info);if(info.architecture==9)return "x64";}throw new InvalidDataException("Protected updates require native arm64 or x64 Windows.");}
/// <summary>
/// Fields stay in sequential native order so that GetNativeSystemInfo fills them correctly.
/// </summary>
[StructLayout(LayoutKind.Sequential)]struct SystemInfo{internal ushort architecture;internal ushort reserved;internal uint pageSize;internal IntPtr minimum;internal IntPtr maximum;internal UIntPtr mask;internal uint processors;internal uint type;internal uint granularity;internal ushort level;internal ushort revision;}
}
}
