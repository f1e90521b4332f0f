/*
 * Holds the state a file-system plugin shares with its host, plus helpers built on it. The host's
 * callbacks are kept as unmanaged stdcall function pointers. LogProcess pins a managed string and
 * passes it to the log callback together with PluginNumber, so that callback must be assigned
 * before any logging. bz turns one RemoteObject into the Win32 find record the host lists: it
 * zeroes the record, then writes the name, size, attributes and three FILETIMEs as split 32-bit
 * halves. CharToString reads a narrow C string coming from native code.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ZenraRex.CloudAPINet.Data;

/// <summary>
/// What the rest of Module1 names: the host's callbacks, the listing helper, and the C++ runtime's
/// state and native functions, which nothing in this build runs.
/// </summary>
internal partial class Module1
{
    /// <summary>
    /// Handed back unchanged as the first argument of every LogProc call that LogProcess makes.
    /// </summary>
    internal static int PluginNumber;
    // The host's tProgressProcW and tLogProcW.
    internal static unsafe delegate* unmanaged[Stdcall]<int, char*, char*, int, int> ProgressProc;
    /// <summary>
    /// LogProcess calls this without a null check, so it must be assigned before the first log
    /// message.
    /// </summary>
    internal static unsafe delegate* unmanaged[Stdcall]<int, int, char*, void> LogProc;

    internal static bool resolverInit;
    internal static bool disableReading;

    internal static unsafe void LogProcess(int MsgType, string text)
    {
        // fixed keeps the string from moving during the native call and points at its chars, which
        // are followed by a terminating NUL; a null text gives a null pointer.
        fixed (char* logString = text)
        {
            LogProc(PluginNumber, MsgType, logString);
        }
    }

    internal static unsafe string CharToString(sbyte* text)
    {
        // A null pointer gives null rather than a string; otherwise the constructor reads bytes up
        // to the first zero byte.
        return text == null ? null : new string(text);
    }

    /// <summary>
    /// Fills the host's find data from a remote object: name, size, times and the folder flag.
    /// </summary>
    internal static unsafe void bz(ILBridge_CloudAPI* p, SearchStruct* search, RemoteObject remote, _WIN32_FIND_DATAW* FindData)
    {
        *FindData = default(_WIN32_FIND_DATAW);
        // FILE_ATTRIBUTE_DIRECTORY or FILE_ATTRIBUTE_NORMAL
        FindData->dwFileAttributes = remote.IsFolder ? 0x10u : 0x80u;
        fixed (char* name = remote.Name)
        {
            // 260 is the length of cFileName (MAX_PATH), so a longer name is cut to fit, with room
            // left for its terminator.
            wcslcpy(FindData->cFileName, name, 260);
        }
        // The Win32 record keeps the size and each FILETIME as a low and a high 32-bit half, hence
        // one split per value.
        convertTo64((long)remote.Size, &FindData->nFileSizeLow, &FindData->nFileSizeHigh);
        // ToFileTime converts to UTC first, treating an Unspecified time as local, and throws for
        // a time before the FILETIME epoch.
        convertTo64(remote.CreatedTime.ToFileTime(), &FindData->ftCreationTime.dwLowDateTime, &FindData->ftCreationTime.dwHighDateTime);
        convertTo64(remote.LastAccessedTime.ToFileTime(), &FindData->ftLastAccessTime.dwLowDateTime, &FindData->ftLastAccessTime.dwHighDateTime);
        convertTo64(remote.UpdatedTime.ToFileTime(), &FindData->ftLastWriteTime.dwLowDateTime, &FindData->ftLastWriteTime.dwHighDateTime);
    }

    internal static bool ax;
    internal static bool ay;
    internal static bool az;
    internal static int ba;
    internal static bool bd;
    internal static uint bh;
    internal static unsafe delegate*<void>* bi;
    internal static unsafe delegate*<void>* bj;
    internal static uint __native_dllmain_reason;
    internal static __enative_startup_state __native_startup_state;

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool dl();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool dm();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void dq();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ee(b.LanguageSupport* p);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void eh();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ep(object value);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern object eq();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void er();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _app_exit_callback();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _exit_callback();
}
