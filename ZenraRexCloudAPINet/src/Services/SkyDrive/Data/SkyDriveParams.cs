using Newtonsoft.Json;
using System;

namespace ZenraRex.CloudAPINet.Services.SkyDrive.Data
{
    /// <summary>
    /// Body of a folder creation.
    /// </summary>
    public class NewFolderParams
    {
        [JsonProperty("name")]
        public String Name { get; set; }

        public NewFolderParams(String name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Body of an update of a file or folder.
    /// </summary>
    public class FileParams
    {
        [JsonProperty("name")]
        public String Name { get; set; }
    }

    /// <summary>
    /// Body of a MOVE or COPY: the id of the destination folder.
    /// </summary>
    public class MoveCopyParams
    {
        [JsonProperty("destination")]
        public String Destination { get; set; }

        public MoveCopyParams(String destination)
        {
            Destination = destination;
        }
    }
}
