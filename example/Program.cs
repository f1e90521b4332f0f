/*
 * Runs one command against a group of cloud accounts and reports through the exit code: 0 on
 * success, 1 when the command throws, and 2 for bad usage or an unknown command. Saved logins are
 * read from the file named first and written back whenever the group reports an authentication
 * update. Every call gets the same empty transaction info, and Print writes results one line per
 * object.
 */
using System;
using System.IO;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Interop;
using ZenraRex.CloudAPINet.Services;
using ZenraRex.CloudAPINet.Services.CloudGroup;

/// <summary>
/// A caller of the library: one command on a group of accounts whose saved logins are kept in a file.
/// </summary>
static class Example
{
    [STAThread]
    static int Main(string[] args)
    {
        // Commands that need a target are found by substring search in one string, so get, put,
        // thumb, mv or cp with only three arguments prints the usage; ls, mkdir and rm need three.
        if (args.Length < 3 || (args.Length < 4 && "put get thumb mv cp".Contains(args[1])))
        {
            Console.WriteLine("usage: Example LOGINS (ls|mkdir|rm) PATH | (put LOCAL|get|thumb|mv|cp) PATH TARGET");
            return 2;
        }
        ServicesConfiguration configuration = new ServicesConfiguration
        {
            CloudGroupEnabled = true,
            SkyDriveEnabled = true,
            SkyDriveClientID = "example",
            SkyDriveClientSecret = "example-secret",
            SkyDriveRedirectUrl = "https://login.live.com/oauth20_desktop.srf",
            BoxEnabled = true,
            BoxClientID = "example",
            BoxClientSecret = "example-secret",
            BoxRedirectUrl = "https://localhost/box",
        };
        CloudGroupAPI group = new CloudGroupAPI(configuration);
        string logins = args[0];
        // Subscribed first: restoring may already renew a login.
        group.AuthenticationUpdated += (sender, e) => File.WriteAllText(logins, group.AuthString);
        // Without the file the group starts with no saved logins; the handler above creates the
        // file on the first update.
        if (File.Exists(logins))
            group.AuthString = File.ReadAllText(logins);

        TransactionInfo info = new EmptyTransactionInfo(new TransactionFlags());
        try
        {
            switch (args[1])
            {
                case "ls":
                    foreach (RemoteObject remote in group.GetFolderContents(info, args[2]))
                        Print(remote);
                    break;
                case "mkdir":
                    Print(group.CreateFolder(info, args[2]));
                    break;
                case "put":
                    Print(group.UploadFile(info, args[2], args[3]));
                    break;
                case "get":
                    group.DownloadFile(info, args[2], args[3]);
                    // The size is read from disk after the download, so it shows what was actually
                    // written.
                    Console.WriteLine("{0} bytes saved to {1}", new FileInfo(args[3]).Length, args[3]);
                    break;
                case "thumb":
                    Console.WriteLine(group.DownloadThumbnail(info, args[2], args[3]) ? "thumbnail saved to " + args[3] : "no thumbnail");
                    break;
                case "mv":
                    Print(group.MoveObject(info, args[2], args[3]));
                    break;
                case "cp":
                    Print(group.CopyObject(info, args[2], args[3]));
                    break;
                case "rm":
                    group.DeleteObject(info, args[2]);
                    Console.WriteLine("deleted " + args[2]);
                    break;
                default:
                    Console.WriteLine("unknown command " + args[1]);
                    return 2;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.GetType().FullName + ": " + e.Message);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Kind is left-aligned in 6 columns and size right-aligned in 10, so a 42-byte file a.txt
    /// prints file, eleven spaces, then 42 a.txt.
    /// </summary>
    static void Print(RemoteObject remote)
    {
        if (remote == null)
            Console.WriteLine("(nothing)");
        else
            Console.WriteLine("{0,-6} {1,10} {2}", remote.IsFolder ? "folder" : "file", remote.Size, remote.Name);
    }
}
