using System;
using System.Runtime.InteropServices;

// The plug-in's native types, in the Windows and WFX layouts, and the C++ runtime types that
// Module1's start-up code names.

// Handle slots: each holds one GCHandle value in 4 bytes.
internal struct o
{
    internal int handle;
}

internal struct q
{
    internal int handle;
}

internal struct r
{
    internal int handle;
}

/// <summary>
/// The one block the exports hand to Module1: the group API's handle slot at offset 0, the
/// config manager's at offset 4.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ILBridge_CloudAPI
{
    internal o api;
    internal q config;
}

/// <summary>
/// A listing in progress: the folder listed, then the index of the last entry returned.
/// </summary>
internal unsafe struct SearchStruct
{
    internal char* Path;
    internal int Index;
}

[StructLayout(LayoutKind.Sequential)]
public struct _FILETIME
{
    public uint dwLowDateTime;
    public uint dwHighDateTime;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct _WIN32_FIND_DATAW
{
    public uint dwFileAttributes;
    public _FILETIME ftCreationTime;
    public _FILETIME ftLastAccessTime;
    public _FILETIME ftLastWriteTime;
    public uint nFileSizeHigh;
    public uint nFileSizeLow;
    public uint dwReserved0;
    public uint dwReserved1;
    public fixed char cFileName[260];
    public fixed char cAlternateFileName[14];
}

[StructLayout(LayoutKind.Sequential)]
public struct RemoteInfoStruct
{
    public uint SizeLow;
    public uint SizeHigh;
    public _FILETIME LastWriteTime;
    public int Attr;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct FsDefaultParamStruct
{
    public int size;
    public uint PluginInterfaceVersionLow;
    public uint PluginInterfaceVersionHi;
    public fixed sbyte DefaultIniName[260];
}

public struct HBITMAP__
{
    public int unused;
}

internal struct _EXCEPTION_POINTERS
{
}

internal struct _GUID
{
}

internal enum __enative_startup_state
{
    __uninitialized
}

namespace b
{
    internal class Progress
    {
        internal enum State
        {
            Uninitialized
        }
    }

    internal struct LanguageSupport
    {
    }

    internal class ThisModule
    {
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
        }
    }

    internal class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        internal void AddHandler(EventHandler handler)
        {
            AppDomain.CurrentDomain.DomainUnload += handler;
        }
    }
}

namespace msclr.interop
{
    internal class marshal_context : IDisposable
    {
        public void Dispose()
        {
        }
    }

    namespace details
    {
        internal struct h
        {
        }

        internal struct i
        {
        }
    }
}
