/*
 * Connects a native file-system plugin interface to a managed cloud storage API. Each native
 * handler gets a struct pointer whose first four bytes hold a GCHandle to a CloudGroupAPI, and
 * whose bytes at offset 4 hold one to a ConfigManager. The handlers recover these objects through
 * GetCloudApi and GetConfigManagerTarget, translate wide-string paths, call the API, and map the
 * outcome to integer result codes. Length-capped helpers copy and convert strings between narrow
 * and wide buffers. The rest manages module load and unload: GCHandle slots kept as 32-bit ints,
 * progress flags, a reference-counted lock object and fixed-size exit-callback lists, with load
 * failures raised as module load exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using ZenraRex.CloudAPINet;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Interop;
using ZenraRex.CloudAPINet.Services;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// Kernel32's pointer encoding pair; the exit-list initializers below store their list start in
    /// the encoded form produced by EncodePointer.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* Ptr);
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* Ptr);
    /// <summary>
    /// Code page 0 used with these conversions is the system ANSI page (CP_ACP) and 3 is the
    /// thread's ANSI page (CP_THREAD_ACP); a count of -1 means the source is null-terminated and
    /// the terminator is converted too.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int MultiByteToWideChar(uint codePage, uint flags, sbyte* multiByteStr, int multiByteCount, char* wideCharStr, int wideCharCount);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe sbyte* strncpy(sbyte* destination, sbyte* source, uint count);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int WideCharToMultiByte(uint codePage, uint flags, char* wideCharStr, int wideCharCount, sbyte* multiByteStr, int multiByteCount, sbyte* defaultChar, int* usedDefaultChar);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* wcsncpy(char* destination, char* source, uint count);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void DeleteArray(void* memory);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* NewArray(uint size);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxDetectRethrow(void* exceptionPointers);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* exceptionObject, int rethrow);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void SetLastError(uint errorCode);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint GetLastError();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxExceptionFilter(void* exceptionPointers, void* type, int adjectives, void* buildObject);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);
    [DllImport("msvcrt.dll")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* malloc(uint size);
    [DllImport("msvcrt.dll")]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void free(void* memory);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int _wcsicmp(char* first, char* second);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _amsg_exit(int errorNumber);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint milliseconds);
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one address for its lifetime, so a
    /// pointer taken to it stays valid.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitializedFlag;

    [FixedAddressValueType]
    internal static b.Progress.State vtablesState;

    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    [FixedAddressValueType]
    internal static b.Progress.State nativeState;

    [FixedAddressValueType]
    internal static int initializedFlag;

    [FixedAddressValueType]
    internal static b.Progress.State perProcessState;

    [FixedAddressValueType]
    internal static b.Progress.State perAppDomainState;

    /// <summary>
    /// Capacity of the per-appdomain exit list in entries; the initializer sets it to 32 for a
    /// 128-byte block, so each entry takes 4 bytes.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Raw GCHandle value for the lock object, or null when none is recorded; GetLockHandle turns
    /// it back into a GCHandle.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// Number of AddLockReference calls not yet matched by RemoveLockReference since the lock
    /// object was created.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockReferenceCount;

    /// <summary>
    /// Converts a null-terminated wide string into outname using the system ANSI code page. The
    /// terminator is written at outname[maxlen], so the buffer must hold maxlen + 1 bytes. A null
    /// inname returns null and leaves outname untouched.
    /// </summary>
    internal static unsafe sbyte* walcopy(sbyte* outname, char* inname, int maxlen)
    {
        if (inname != null)
        {
            WideCharToMultiByte(0u, 0u, inname, -1, outname, maxlen, null, null);
            outname[maxlen] = 0;
            return outname;
        }
        return null;
    }
    /// <summary>
    /// Mirror of walcopy: ANSI to wide, terminator forced at outname[maxlen], so outname needs
    /// maxlen + 1 chars; a null inname returns null.
    /// </summary>
    internal static unsafe char* awlcopy(char* outname, sbyte* inname, int maxlen)
    {
        if (inname != null)
        {
            MultiByteToWideChar(0u, 0u, inname, -1, outname, maxlen);
            outname[maxlen] = '\0';
            return outname;
        }
        return null;
    }
    /// <summary>
    /// Copies at most imaxlen chars including the terminator. With imaxlen 5, "abc" (length 3 &lt;
    /// 4) is copied whole with its null, while "abcdef" yields "abcd" plus a null at index 4.
    /// </summary>
    internal static unsafe char* wcslcpy(char* str1, char* str2, int imaxlen)
    {
        // Measures str2 first so the copy method can be chosen; str2 must be null-terminated.
        char* end = str2;
        while (*end != 0)
        {
            end++;
        }
        if ((end - str2) < (imaxlen - 1))
        {
            char* source = str2;
            char* target = str1;
            char current;
            do
            {
                current = *source;
                *target = current;
                source++;
                target++;
            }
            while (current != 0);
        }
        else
        {
            // Truncating path: wcsncpy does not terminate when the source is longer, so the null
            // is written explicitly at the last allowed slot.
            wcsncpy(str1, str2, (uint)(imaxlen - 1));
            str1[imaxlen - 1] = '\0';
        }
        return str1;
    }
    /// <summary>
    /// Unlike wcslcpy, the bound here excludes the terminator. With maxlen 4, "abcdef" becomes
    /// "abcd" with a null at p[4], so p must hold maxlen + 1 bytes; "abc" is copied whole with its
    /// null.
    /// </summary>
    internal static unsafe sbyte* strlcpy(sbyte* p, sbyte* p2, int maxlen)
    {
        sbyte* end = p2;
        while (*end != 0)
        {
            end++;
        }
        if ((end - p2) >= maxlen)
        {
            // The source is at least maxlen long, so strncpy copies exactly maxlen bytes and adds
            // no terminator; the next line supplies it.
            strncpy(p, p2, (uint)maxlen);
            p[maxlen] = 0;
        }
        else
        {
            sbyte* source = p2;
            sbyte* target = p;
            sbyte current;
            do
            {
                current = *source;
                *target = current;
                source++;
                target++;
            }
            while (current != 0);
        }
        return p;
    }
    /// <summary>
    /// Releases through DeleteArray the buffer whose address is stored at the start of the object p
    /// points to.
    /// </summary>
    internal static unsafe void DeleteCharBuffer(msclr.interop.details.i* p)
    {
        DeleteArray(*(void**)p);
    }
    /// <summary>
    /// Sizing pass: with a null output buffer, MultiByteToWideChar returns the number of wide chars
    /// needed for _count input bytes. One is added for the terminator, because an explicit count
    /// does not include one. Empty input returns 1, while zero for non-empty input means the
    /// conversion failed.
    /// </summary>
    internal static unsafe uint GetWideCharCount(sbyte* _str, uint _count)
    {
        // The API takes int lengths, so larger counts are rejected before the cast can wrap
        // negative.
        if (_count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        uint num = (uint)MultiByteToWideChar(3u, 0u, _str, (int)_count, null, 0);
        if ((num == 0) && (_count != 0))
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        return (num + 1);
    }
    /// <summary>
    /// Converts _count bytes into _dest, which holds _size chars, and null-terminates the result;
    /// _size is meant to come from GetWideCharCount.
    /// </summary>
    internal static unsafe void ConvertToWideChar(char* _dest, uint _size, sbyte* _src, uint _count)
    {
        if (_size > int.MaxValue || _count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        uint num = (uint)MultiByteToWideChar(3u, 0u, _src, (int)_count, _dest, (int)_size);
        // Fails when the converted text fills the whole buffer (no room for the null) or when
        // nothing converted and the buffer is bigger than one char. For example, _size 6 with 5
        // chars written is accepted and _dest[5] gets the null.
        if (num >= _size || ((num == 0) && (_size != 1)))
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        _dest[num] = '\0';
    }
    /// <summary>
    /// Returns null for a null pointer; otherwise builds a managed string from the chars up to the
    /// first null.
    /// </summary>
    internal static unsafe string WCHARToString(char* text)
    {
        msclr.interop.marshal_context context = new msclr.interop.marshal_context();
        try
        {
            return text == null ? null : new string(text);
        }
        finally
        {
            if (context != null)
            {
                ((IDisposable)context).Dispose();
            }
        }
    }
    /// <summary>
    /// Splits a 64-bit value into two 32-bit halves. 0x100000002 gives low 2 and high 1, and -1
    /// gives 0xFFFFFFFF in both, because the shift keeps the sign.
    /// </summary>
    internal static unsafe void convertTo64(long value, uint* low, uint* high)
    {
        *low = (uint)value;
        *high = (uint)(value >> 32);
    }

    /// <summary>
    /// Only levels that compare at or above LogLevel.Debug are written. The parts are joined with
    /// spaces behind the level name and tag, then sent to the debugger output and to LogProcess
    /// with a first argument of 3.
    /// </summary>
    internal static void Log(LogLevel level, params string[] messages)
    {
        if (level >= LogLevel.Debug)
        {
            string msg = level.ToString() + ": [CloudWFX] " + string.Join(" ", messages);
            System.Diagnostics.Debug.WriteLine(msg);
            LogProcess(3, msg);
        }
    }
    /// <summary>
    /// The resolverInit flag keeps the handler from being subscribed more than once, which would
    /// make it run several times per failed load.
    /// </summary>
    internal static void InstallAssemblyResolver()
    {
        if (!resolverInit)
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
            resolverInit = true;
        }
    }
    internal static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        if (args.RequestingAssembly == null)
        {
            return null;
        }
        int comma = args.Name.IndexOf(',');
        string library = (comma >= 0 ? args.Name.Substring(0, comma) : args.Name) + ".dll";
        string location = new Uri(args.RequestingAssembly.CodeBase).LocalPath;
        location = Path.GetDirectoryName(location);
        location = Path.Combine(location, library);
        if (File.Exists(location))
        {
            return Assembly.LoadFile(location);
        }
        return null;
    }

    internal static unsafe int FindNext(ILBridge_CloudAPI* p, void* Hdl, _WIN32_FIND_DATAW* FindData)
    {
        Log(LogLevel.Verbose, "FindNext()");
        // The search block starts with a pointer to the remote directory's wide string, which
        // serves as the listed folder and as both paths of the transaction.
        string RemoteDir = WCHARToString(*(char**)Hdl);
        TransactionFlags transactionFlags = new TransactionFlags();
        char* remotePath = *(char**)Hdl;
        TCFileTransactionInfo transaction = new TCFileTransactionInfo(remotePath, remotePath, transactionFlags);
        RemoteObject[] arr = GetCloudApi((o*)p).GetFolderContents(transaction, RemoteDir);
        // A null listing ends the enumeration the same way running past the last entry does.
        if (arr == null)
        {
            return 0;
        }
        // The search block keeps the index of the last returned entry right after its
        // directory-string pointer. The full folder listing is fetched again on every call and
        // indexed by that counter. With a stored index of 2 and 3 entries, i becomes 3 and 0 is
        // returned to end the search.
        int i = *(int*)((byte*)Hdl + sizeof(void*)) + 1;
        if (i < arr.Length)
        {
            *(int*)((byte*)Hdl + sizeof(void*)) = i;
            bz(p, (SearchStruct*)Hdl, arr[i], FindData);
            // 1 tells the caller that FindData now holds an entry; 0 ends the search.
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// The search block is released with the C runtime free, so it must come from malloc; Hdl is
    /// invalid after this call.
    /// </summary>
    internal static unsafe int FindClose(ILBridge_CloudAPI* p, void* Hdl)
    {
        Log(LogLevel.Verbose, "FindClose()");
        free(Hdl);
        return 0;
    }
    /// <summary>
    /// Result codes: 0 on success, 1 when the target exists and may not be overwritten, 2 for
    /// LocalFileNotFoundException, 5 for UserAbortException, 4 for any other exception (after a
    /// message box), and 6 when old and new names are equal.
    /// </summary>
    internal static unsafe int RenMovFile(ILBridge_CloudAPI* p, char* OldName, char* NewName, int Move, int OverWrite, RemoteInfoStruct* ri)
    {
        string Old = WCHARToString(OldName);
        string New = WCHARToString(NewName);
        Log(LogLevel.Verbose, "RenMovFile(): ", Old, " -> ", New);
        if (New == Old)
        {
            return 6;
        }
        TransactionFlags flags = new TransactionFlags();
        if (OverWrite != 0)
        {
            flags.Overwrite = true;
        }
        TCFileTransactionInfo transaction = new TCFileTransactionInfo(OldName, NewName, flags);
        // The target is probed before the transfer. With OverWrite set, an existing target is
        // deleted first; without it, the call stops with 1 and nothing is moved or copied.
        if (GetCloudApi((o*)p).GetObject(transaction, New) != null)
        {
            Log(LogLevel.Verbose, "Target exists'");
            if (OverWrite != 0)
            {
                Log(LogLevel.Verbose, "Deleting old file");
                GetCloudApi((o*)p).DeleteObject(transaction, New);
            }
            else {
                Log(LogLevel.Verbose, "Return File Exists");
                return 1;
            }
        }
        try
        {
            Log(LogLevel.Verbose, "RenMovin'");
            // Move removes the source and copy keeps it; both go through the same transaction and
            // the same exception mapping.
            if (Move != 0)
            {
                GetCloudApi((o*)p).MoveObject(transaction, Old, New);
            }
            else
            {
                GetCloudApi((o*)p).CopyObject(transaction, Old, New);
            }
            return 0;
        }
        catch (LocalFileNotFoundException)
        {
            return 2;
        }
        catch (RemoteObjectExistsException)
        {
            return 1;
        }
        catch (UserAbortException)
        {
            return 5;
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return 4;
        }
    }
    /// <summary>
    /// Returns a GDI bitmap handle for a preview. An image narrower and shorter than the box is
    /// returned at its own size; otherwise it is scaled by the smaller ratio to keep its aspect.
    /// For example, 800x400 in a 200x200 box gives wx 0.25 and hy 0.5, so zoom 0.25 yields 200x100.
    /// An image wider but shorter than the box still takes the scaling path. Every path that
    /// completes returns 257.
    /// </summary>
    internal static unsafe int GetPreviewBitmapFile(ILBridge_CloudAPI* p, string tmpName, int width, int height, HBITMAP__** ReturnedBitmap)
    {
        Bitmap tempBitmap = (Bitmap)Image.FromFile(tmpName);
        if (tempBitmap.Width < width && tempBitmap.Height < height) {
            // GetHbitmap creates a separate GDI bitmap, which the receiver must release with
            // DeleteObject.
            IntPtr unmanagedIntPtr = tempBitmap.GetHbitmap();
            *ReturnedBitmap = (HBITMAP__*)unmanagedIntPtr.ToPointer();
        }
        else
        {
            float bitmapWidth = tempBitmap.Width;
            float wx = width / bitmapWidth;
            float bitmapHeight = tempBitmap.Height;
            float hy = height / bitmapHeight;
            float finalzoom = hy < wx ? hy : wx;
            double newzoomWidth = (double)bitmapWidth * finalzoom;
            double newzoomHeight = (double)bitmapHeight * finalzoom;
            // The int casts truncate, so 66.7 pixels becomes 66.
            Bitmap bm = new Bitmap((int)newzoomWidth, (int)newzoomHeight);
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(tempBitmap, 0, 0, (int)newzoomWidth, (int)newzoomHeight);
            }
            IntPtr unmanagedIntPtr = bm.GetHbitmap();
            bm.Dispose();
            *ReturnedBitmap = (HBITMAP__*)unmanagedIntPtr.ToPointer();
        }
        // The handles outlive the managed bitmaps; disposing the loaded one releases the file.
        tempBitmap.Dispose();
        return 257;
    }
    /// <summary>
    /// Derives the INI path from the directory of the host's default INI name plus this assembly's
    /// file name with its extension replaced by .ini: "dir\plugins.ini" and "X.dll" give
    /// "dir\X.ini". The whole file text is taken as the authentication string. Without the file, an
    /// interactive Authenticate call runs.
    /// </summary>
    internal static unsafe void SetDefaultParams(ILBridge_CloudAPI* p, FsDefaultParamStruct* dps)
    {
        Log(LogLevel.Verbose, "SetDefaultParams()");
        Uri u = new Uri(Assembly.GetExecutingAssembly().CodeBase);
        // The ConfigManager slot sits 4 bytes past the CloudGroupAPI slot, and a ConfigManager
        // must already be attached there, or the inipath assignment fails.
        q* configRoot = (q*)((byte*)p + 4);
        GetConfigManagerTarget(configRoot).inipath = Path.ChangeExtension(Path.Combine(Path.GetDirectoryName(CharToString((sbyte*)dps->DefaultIniName)), Path.GetFileName(u.LocalPath)), ".ini");
        if (File.Exists(GetConfigManagerTarget(configRoot).inipath))
        {
            Log(LogLevel.Normal, "INI file: Reading...");
            string authString = File.ReadAllText(GetConfigManagerTarget(configRoot).inipath);
            Log(LogLevel.Normal, "INI file: Read!");
            GetCloudApi((o*)p).AuthString = authString;
        }
        else
        {
            Log(LogLevel.Normal, "No INI File, authenticating");
            GetCloudApi((o*)p).Authenticate(new TCTransactionInfo(new TransactionFlags()));
        }
    }
    /// <summary>
    /// Logs the start or end of a host operation and keeps disableReading in step with operation 8.
    /// </summary>
    internal static unsafe void StatusInfo(ILBridge_CloudAPI* p, char* RemoteDir, int InfoStartEnd, int InfoOperation)
    {
        TCTransactionInfo transaction = new TCTransactionInfo(new TransactionFlags());
        string Operation;
        // Operation numbers start at 1, so the switch is on InfoOperation - 1; for example, 8
        // selects case 7, "Delete multiple files", and anything outside 1..18 falls to "Unknown
        // operation".
        switch (InfoOperation - 1) {
            case 0:
                Operation = "Get directory list";
                break;
            case 1:
                Operation = "Get single file";
                break;
            case 2:
                Operation = "Get multiple files";
                break;
            case 3:
                Operation = "Put single file";
                break;
            case 4:
                Operation = "Put multiple files";
                break;
            case 5:
                Operation = "Rename/Move/Remote copy single file";
                break;
            case 6:
                Operation = "Rename/Move/Remote copy multiple files";
                break;
            case 7:
                Operation = "Delete multiple files";
                break;
            case 8:
                Operation = "Change attributes of multiple files";
                break;
            case 9:
                Operation = "Create directory";
                break;
            case 10:
                Operation = "Execute file or command line";
                break;
            case 11:
                Operation = "Calculate space occupied by a directory";
                break;
            case 12:
                Operation = "Search for file names";
                break;
            case 13:
                Operation = "Search for text in files";
                break;
            case 14:
                Operation = "Search files for sync comparison";
                break;
            case 15:
                Operation = "download files during sync";
                break;
            case 16:
                Operation = "Upload files during sync";
                break;
            case 17:
                Operation = "Delete files during sync";
                break;
            default:
                Operation = "Unknown operation";
                break;
        }
        transaction.Log(LogLevel.Debug, "StatusInfo(): ", InfoStartEnd == 0 ? "Start [" : "End [", Operation, "] ", WCHARToString(RemoteDir));
        // disableReading is set when operation 8 starts and cleared when it ends; starts and ends
        // of other operations leave it unchanged.
        if (InfoStartEnd == 0) {
            if (InfoOperation == 8) {
                disableReading = true;
            }
        }
        else
        {
            disableReading = (InfoOperation != 8) ? disableReading : false;
        }
    }
    /// <summary>
    /// Same release as DeleteCharBuffer, for a wide-char buffer whose address is stored at the
    /// start of p.
    /// </summary>
    internal static unsafe void DeleteWideCharBuffer(msclr.interop.details.h* p)
    {
        DeleteArray(*(void**)p);
    }
    /// <summary>
    /// Each managed object referenced from native memory lives behind a GCHandle whose value is
    /// stored as a 32-bit int in the slot's first four bytes. Alloc creates an empty handle, Set
    /// retargets it without making a new one, Get reads the target, and Free releases it and zeroes
    /// the slot. Alloc must run before the others, and Free only once.
    /// </summary>
    [SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe o* AllocCloudApiRoot(o* p)
    {
        *(int*)p = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeCloudApiRoot(o* p)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe o* SetCloudApiRoot(o* p, CloudGroupAPI v)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        handle.Target = v;
        return p;
    }
    /// <summary>
    /// Returns null while no target has been set; a target of another type makes the cast throw.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe CloudGroupAPI GetCloudApi(o* p)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        return (CloudGroupAPI)handle.Target;
    }
    [SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe q* AllocConfigManagerRoot(q* p)
    {
        *(int*)p = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
        return p;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeConfigManagerRoot(q* p)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe q* SetConfigManagerRoot(q* p, ConfigManager v)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        handle.Target = v;
        return p;
    }
    [SecuritySafeCritical]
    internal static unsafe ConfigManager GetConfigManager(q* p)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        return (ConfigManager)handle.Target;
    }
    /// <summary>
    /// Reads the same slot in the same way as GetConfigManager.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe ConfigManager GetConfigManagerTarget(q* p)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        return (ConfigManager)handle.Target;
    }
    [SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe r* AllocStringRoot(r* p)
    {
        *(int*)p = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
        return p;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeStringRoot(r* p)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        handle.Free();
        *(int*)p = 0;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe r* SetStringRoot(r* p, string v)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        handle.Target = v;
        return p;
    }
    [SecuritySafeCritical]
    internal static unsafe string GetStringRoot(r* p)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)p);
        return (string)handle.Target;
    }

    /// <summary>
    /// DllMain reasons 0 and 1 are process detach and attach, so this is false only while one of
    /// those is in progress; uint.MaxValue also counts as outside.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsOutsideProcessAttachDetach()
    {
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new b.ModuleLoadException(errorMessage);
    }
    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new b.ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Reads a native GUID layout: a 4-byte field, two 2-byte fields in the machine's byte order,
    /// then 8 single bytes.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe Guid FromGuid(_GUID* guid)
    {
        byte* bytes = (byte*)guid;
        return new Guid(*(uint*)bytes, *(ushort*)(bytes + 4), *(ushort*)(bytes + 6), bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
    }
    [SecuritySafeCritical]
    internal static unsafe int DoNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // The second alternative also requires the native startup state to still be
        // __uninitialized.
        return (dl() && !ax) || (dm() && !az && __native_startup_state == __enative_startup_state.__uninitialized);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        return ay;
    }
    /// <summary>
    /// Each Reset method returns one flag or state to its starting value and touches nothing else.
    /// </summary>
    internal static void ResetInitialized()
    {
        initializedFlag = 0;
    }
    internal static void ResetUninitialized()
    {
        uninitializedFlag = 0;
    }
    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }
    internal static void ResetPerProcessState()
    {
        perProcessState = b.Progress.State.Uninitialized;
    }
    internal static void ResetNativeState()
    {
        nativeState = b.Progress.State.Uninitialized;
    }
    internal static void ResetPerAppDomainState()
    {
        perAppDomainState = b.Progress.State.Uninitialized;
    }
    internal static void ResetVtablesState()
    {
        vtablesState = b.Progress.State.Uninitialized;
    }
    /// <summary>
    /// The message stored in the string slot at the start of the LanguageSupport struct is what
    /// InitializeLanguageSupport reports if a later step throws, so each step sets its own message
    /// before running.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void InitializeDefaultDomain(b.LanguageSupport* p)
    {
        SetStringRoot((r*)p, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        dq();
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void InitializeUninitializer(b.LanguageSupport* p)
    {
        // DomainUnload is registered so per-appdomain teardown runs when the domain unloads.
        SetStringRoot((r*)p, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }
    /// <summary>
    /// Runs the exit callbacks and clears state. _cexit runs and the native startup state returns
    /// to __uninitialized only when bd is set, and bd is cleared after that so the branch runs at
    /// most once. Always returns 0.
    /// </summary>
    [SecurityCritical]
    internal static unsafe int UninitializeDefaultDomainCallback(void* cookie)
    {
        _exit_callback();
        ax = false;
        if (bd)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            bd = false;
        }
        az = false;
        return 0;
    }
    [PrePrepareMethod]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // Runs only after initialization, and Interlocked.Exchange lets exactly one caller
        // through, even when the event fires again or on several threads.
        if (initializedFlag != 0 && Interlocked.Exchange(ref uninitializedFlag, 1) == 0)
        {
            // The decrement is read before teardown so that eh runs only for the caller that
            // brought ba to zero.
            bool flag = Interlocked.Decrement(ref ba) == 0;
            UninitializeAppDomain();
            if (flag)
            {
                eh();
            }
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void CleanupLanguageSupport(b.LanguageSupport* p, Exception innerException)
    {
        try
        {
            bool flag = Interlocked.Decrement(ref ba) == 0;
            UninitializeAppDomain();
            if (flag)
            {
                eh();
            }
        }
        catch (Exception e)
        {
            ThrowNestedModuleLoadException(innerException, e);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }
    /// <summary>
    /// Allocates the string slot that the Initialize methods write their failure messages into;
    /// DestructLanguageSupport must free it.
    /// </summary>
    [SecurityCritical]
    internal static unsafe b.LanguageSupport* ConstructLanguageSupport(b.LanguageSupport* p)
    {
        AllocStringRoot((r*)p);
        return p;
    }
    [SecurityCritical]
    internal static unsafe void DestructLanguageSupport(b.LanguageSupport* p)
    {
        FreeStringRoot((r*)p);
    }
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void InitializeLanguageSupport(b.LanguageSupport* p)
    {
        bool flag = false;
        // The increment sits in the finally block of an empty try so it is not cut off by a thread
        // abort. flag is set only after the increment, so cleanup undoes only an increment that
        // happened.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetStringRoot((r*)p, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref ba);
                flag = true;
            }
            ee(p);
        }
        catch (Exception ex)
        {
            if (flag)
            {
                CleanupLanguageSupport(p, ex);
            }
            // The thrown message is the one left in the string slot by the last step that ran, as
            // set by InitializeDefaultDomain and InitializeUninitializer.
            ThrowModuleLoadException(GetStringRoot((r*)p), ex);
        }
        catch
        {
            if (flag)
            {
                CleanupLanguageSupport(p, null);
            }
            ThrowModuleLoadException(GetStringRoot((r*)p), null);
        }
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ValueType GetLockHandle()
    {
        if (lockHandle != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(lockHandle));
        }
        return null;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void SetLockObject(object value)
    {
        lockHandle = null;
        ep(value);
    }

    [SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockObjectSet()
    {
        return eq() != null;
    }
    /// <summary>
    /// The first reference creates the lock object and resets the count, so after that call the
    /// count is 1.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockReference()
    {
        if (!IsLockObjectSet())
        {
            SetLockObject(new object());
            lockReferenceCount = 0;
        }
        lockReferenceCount++;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void RemoveLockReference()
    {
        // When the count reaches zero, er runs.
        lockReferenceCount--;
        if (lockReferenceCount == 0)
        {
            er();
        }
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLock()
    {
        // Returns whether a lock object exists after the reference is added; callers pair a true
        // result with ReleaseLock.
        AddLockReference();
        return IsLockObjectSet();
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLock()
    {
        RemoveLockReference();
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (InitializeLock())
        {
            // 128 bytes give room for 32 function pointers of 4 bytes each. Begin and end start
            // equal, which marks an empty list, and the begin pointer is stored encoded.
            IntPtr intPointer = Marshal.AllocHGlobal(128);
            bi = (delegate*<void>*)EncodePointer(intPointer.ToPointer());
            bj = bi;
            bh = 32u;
            result = 1;
        }
        // Returns 1 only when the lock was obtained and the list was allocated; otherwise it
        // returns 0 and leaves the list untouched.
        return result;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_app_domain()
    {
        if (InitializeLock())
        {
            IntPtr intPointer = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPointer.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        // Returns 1 on both paths, whether or not the list was allocated.
        return 1;
    }
    [System.Diagnostics.DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // Uses the module that defines b.ThisModule as the scope for resolving tokens.
        return typeof(b.ThisModule).Module.ModuleHandle;
    }
    [SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        RuntimeMethodHandle handle = GetThisModuleHandle().ResolveMethodHandle((int)(void*)methodToken);
        return (delegate*<void*>)handle.GetFunctionPointer().ToPointer();
    }
}
