using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using ZenraRex.CloudAPINet;
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Services.CloudGroup;

/// <summary>
/// The plug-in's settings: the services it offers, read from the .json file of the plug-in's own
/// name beside it, and the INI file (inipath, set by SetDefaultParams) that keeps the saved logins.
/// </summary>
internal class ConfigManager
{
    internal string inipath;

    internal ServicesConfiguration ServicesConfiguration { get; private set; }

    internal ConfigManager()
    {
        string settings = Path.ChangeExtension(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath, ".json");
        ServicesConfiguration = JsonConvert.DeserializeObject<ServicesConfiguration>(File.ReadAllText(settings));
    }

    /// <summary>
    /// Handler of the group's AuthenticationUpdated: saves its logins, for the next start to restore.
    /// </summary>
    internal void Save(object sender, AuthenticationEventArgs e)
    {
        File.WriteAllText(inipath, ((CloudAPI)sender).AuthString);
    }
}
