/*
 * Lists the cloud storage services the library distinguishes.
 */
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Interop;

namespace ZenraRex.CloudAPINet.Services
{
    public enum CloudService
    {
        CloudGroup, SkyDrive, GoogleDrive, Dropbox, Box
    }
}
