using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ZenraRex.CloudAPINet.Interop;
using ZenraRex.CloudAPINet.Services;

/// <summary>
/// The exports the file manager calls, as a WFX plug-in has them (the Unicode forms), each
/// forwarding to Module1 with the one bridge that FsInit makes.
/// </summary>
public static unsafe class CloudWFX
{
    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    private static ILBridge_CloudAPI* bridge;

    /// <summary>
    /// The callbacks are the host's function pointers. The request callback is not used.
    /// </summary>
    public static int FsInit(int PluginNr, IntPtr pProgressProc, IntPtr pLogProc, IntPtr pRequestProc)
    {
        Module1.InstallAssemblyResolver();
        Module1.PluginNumber = PluginNr;
        Module1.ProgressProc = (delegate* unmanaged[Stdcall]<int, char*, char*, int, int>)pProgressProc;
        Module1.LogProc = (delegate* unmanaged[Stdcall]<int, int, char*, void>)pLogProc;
        CreateBridge();
        return 0;
    }

    // Apart from FsInit, so that the library is first needed once the resolver is in place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CreateBridge()
    {
        bridge = (ILBridge_CloudAPI*)Marshal.AllocHGlobal(sizeof(ILBridge_CloudAPI));
        Module1.AllocCloudApiRoot(&bridge->api);
        Module1.AllocConfigManagerRoot(&bridge->config);
        ConfigManager config = new ConfigManager();
        CloudGroupAPI api = new CloudGroupAPI(config.ServicesConfiguration);
        api.AuthenticationUpdated += config.Save;
        Module1.SetCloudApiRoot(&bridge->api, api);
        Module1.SetConfigManagerRoot(&bridge->config, config);
    }

    public static void FsSetDefaultParams(FsDefaultParamStruct* dps)
    {
        Module1.SetDefaultParams(bridge, dps);
    }

    /// <summary>
    /// The search block, from malloc, holds a copy of Path after its own fields.
    /// </summary>
    public static IntPtr FsFindFirst(char* Path, _WIN32_FIND_DATAW* FindData)
    {
        int length = 0;
        while (Path[length] != '\0')
        {
            length++;
        }
        SearchStruct* search = (SearchStruct*)Module1.malloc((uint)(sizeof(SearchStruct) + (length + 1) * sizeof(char)));
        search->Path = (char*)(search + 1);
        Buffer.MemoryCopy(Path, search->Path, (length + 1) * sizeof(char), (length + 1) * sizeof(char));
        search->Index = -1;
        try
        {
            if (Module1.FindNext(bridge, search, FindData) != 0)
            {
                return (IntPtr)search;
            }
        }
        catch (Exception e)
        {
            Module1.Log(LogLevel.Error, "FindFirst(): ", e.Message);
        }
        Module1.FindClose(bridge, search);
        return INVALID_HANDLE_VALUE;
    }

    public static int FsFindNext(IntPtr Hdl, _WIN32_FIND_DATAW* FindData)
    {
        return Module1.FindNext(bridge, (void*)Hdl, FindData);
    }

    public static int FsFindClose(IntPtr Hdl)
    {
        return Module1.FindClose(bridge, (void*)Hdl);
    }

    public static int FsRenMovFile(char* OldName, char* NewName, int Move, int OverWrite, RemoteInfoStruct* ri)
    {
        return Module1.RenMovFile(bridge, OldName, NewName, Move, OverWrite, ri);
    }

    public static void FsStatusInfo(char* RemoteDir, int InfoStartEnd, int InfoOperation)
    {
        Module1.StatusInfo(bridge, RemoteDir, InfoStartEnd, InfoOperation);
    }

    /// <summary>
    /// Previews the remote file's thumbnail; without one there is no bitmap (0).
    /// </summary>
    public static int FsGetPreviewBitmap(char* RemoteName, int width, int height, HBITMAP__** ReturnedBitmap)
    {
        string thumbnail = Path.GetTempFileName();
        try
        {
            TCTransactionInfo transaction = new TCTransactionInfo(new TransactionFlags());
            if (!Module1.GetCloudApi(&bridge->api).DownloadThumbnail(transaction, Module1.WCHARToString(RemoteName), thumbnail))
            {
                return 0;
            }
            return Module1.GetPreviewBitmapFile(bridge, thumbnail, width, height, ReturnedBitmap);
        }
        finally
        {
            File.Delete(thumbnail);
        }
    }
}
