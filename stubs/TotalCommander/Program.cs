/*
 * Stand-in for Total Commander, the host that loads the file-system plug-in: a console program that
 * loads the plug-in from its path and calls its exports by name as the host does (FsInit with its
 * callbacks, FsSetDefaultParams, then one operation wrapped in FsStatusInfo), printing the log lines,
 * progress and results it gets back. Only what these calls need is here.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Each command's export call is bracketed by FsStatusInfo start and end calls with the matching
/// operation code, and every string or buffer handed to the plug-in is unmanaged memory allocated
/// here.
/// </summary>
static class TotalCommander
{
    delegate int ProgressProc(int pluginNr, IntPtr sourceName, IntPtr targetName, int percentDone);
    delegate void LogProc(int pluginNr, int msgType, IntPtr logString);

    // Kept alive while the plug-in holds their function pointers.
    static readonly ProgressProc progress = (nr, source, target, percent) =>
    {
        // Always returns 0, so the plug-in is never told to stop; in Total Commander a nonzero
        // return means the user pressed cancel.
        Console.WriteLine("progress: {0} -> {1} {2}%", Marshal.PtrToStringUni(source), Marshal.PtrToStringUni(target), percent);
        return 0;
    };
    static readonly LogProc log = (nr, type, text) => Console.WriteLine("log[{0}]: {1}", type, Marshal.PtrToStringUni(text));

    static Type plugin;

    const int FS_STATUS_START = 0, FS_STATUS_END = 1;
    const int FS_STATUS_OP_LIST = 1, FS_STATUS_OP_GET_SINGLE = 2, FS_STATUS_OP_RENMOV_SINGLE = 6;
    const int FindDataSize = 592, FileNameOffset = 44;

    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("usage: TotalCommander PLUGIN.dll INIFOLDER (ls PATH | mv OLD NEW [overwrite] | cp OLD NEW [overwrite] | preview PATH WIDTH HEIGHT OUT.png)");
            return 2;
        }
        // The plug-in is reached as the managed type CloudWFX through reflection, while Total
        // Commander calls the DLL's exported functions directly.
        plugin = Assembly.LoadFile(Path.GetFullPath(args[0])).GetType("CloudWFX");
        Call("FsInit", 1, Marshal.GetFunctionPointerForDelegate(progress), Marshal.GetFunctionPointerForDelegate(log), IntPtr.Zero);

        // FsDefaultParamStruct: size, interface version low and high, then the default INI name (ANSI).
        IntPtr dps = Marshal.AllocHGlobal(12 + 260);
        byte[] ini = Encoding.Default.GetBytes(Path.Combine(Path.GetFullPath(args[1]), "wincmd.ini") + "\0");
        Marshal.WriteInt32(dps, 0, 12 + 260);
        Marshal.WriteInt32(dps, 4, 0);
        Marshal.WriteInt32(dps, 8, 2);
        Marshal.Copy(ini, 0, dps + 12, ini.Length);
        Call("FsSetDefaultParams", dps);

        string path = args[3];
        switch (args[2])
        {
            case "ls":
                Status(path, FS_STATUS_START, FS_STATUS_OP_LIST);
                List(path);
                Status(path, FS_STATUS_END, FS_STATUS_OP_LIST);
                break;
            case "mv":
            case "cp":
                Status(path, FS_STATUS_START, FS_STATUS_OP_RENMOV_SINGLE);
                int result = (int)Call("FsRenMovFile", Wide(path), Wide(args[4]), args[2] == "mv" ? 1 : 0, args.Contains("overwrite") ? 1 : 0, IntPtr.Zero);
                Status(path, FS_STATUS_END, FS_STATUS_OP_RENMOV_SINGLE);
                string[] meanings = { "FS_FILE_OK", "FS_FILE_EXISTS", "FS_FILE_NOTFOUND", "FS_FILE_READERROR", "FS_FILE_WRITEERROR", "FS_FILE_USERABORT", "FS_FILE_NOTSUPPORTED" };
                Console.WriteLine("FsRenMovFile: {0} ({1})", result, result >= 0 && result < meanings.Length ? meanings[result] : "?");
                break;
            case "preview":
                Status(path, FS_STATUS_START, FS_STATUS_OP_GET_SINGLE);
                Preview(path, int.Parse(args[4]), int.Parse(args[5]), args[6]);
                Status(path, FS_STATUS_END, FS_STATUS_OP_GET_SINGLE);
                break;
            default:
                Console.WriteLine("unknown command " + args[2]);
                return 2;
        }
        return 0;
    }

    /// <summary>
    /// Calls an export by name; Mono takes an IntPtr for a pointer parameter.
    /// </summary>
    static object Call(string export, params object[] args)
    {
        return plugin.GetMethod(export).Invoke(null, args);
    }

    static IntPtr Wide(string text)
    {
        return Marshal.StringToHGlobalUni(text);
    }

    static void Status(string path, int startEnd, int operation)
    {
        Call("FsStatusInfo", Wide(path), startEnd, operation);
    }

    static void List(string path)
    {
        IntPtr findData = Marshal.AllocHGlobal(FindDataSize);
        IntPtr handle = (IntPtr)Call("FsFindFirst", Wide(path), findData);
        if (handle == new IntPtr(-1))
        {
            Console.WriteLine("(nothing)");
            return;
        }
        do
        {
            bool folder = (Marshal.ReadInt32(findData, 0) & 0x10) != 0;
            long size = ((long)(uint)Marshal.ReadInt32(findData, 28) << 32) | (uint)Marshal.ReadInt32(findData, 32);
            long written = ((long)(uint)Marshal.ReadInt32(findData, 24) << 32) | (uint)Marshal.ReadInt32(findData, 20);
            Console.WriteLine("{0,-6} {1,10} {2:yyyy-MM-dd HH:mm} {3}", folder ? "folder" : "file", size,
                DateTime.FromFileTime(written), Marshal.PtrToStringUni(findData + FileNameOffset));
        }
        while ((int)Call("FsFindNext", handle, findData) != 0);
        Call("FsFindClose", handle);
        Console.WriteLine("(end of list)");
    }

    static void Preview(string path, int width, int height, string png)
    {
        IntPtr bitmap = Marshal.AllocHGlobal(IntPtr.Size);
        int result = (int)Call("FsGetPreviewBitmap", Wide(path), width, height, bitmap);
        Console.WriteLine("FsGetPreviewBitmap: {0}", result);
        if (result == 0)
            return;
        using (Image image = Image.FromHbitmap(Marshal.ReadIntPtr(bitmap)))
        {
            image.Save(png, ImageFormat.Png);
            Console.WriteLine("bitmap {0} x {1} saved to {2}", image.Width, image.Height, png);
        }
    }
}
