using Newtonsoft.Json;
using System;
using System.Drawing;
using ZenraRex.CloudAPINet.Data;

namespace ZenraRex.CloudAPINet.Services.Box.Data
{
    /// <summary>
    /// A file or folder as the Box API describes it. Box numbers files and folders apart, so Id
    /// is the object's address in the API, "folders/{id}" or "files/{id}", and BoxId the number.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class BoxRemoteObject : RemoteObject
    {
        [JsonProperty]
        private String type;
        [JsonProperty]
        private String id;
        [JsonProperty]
        private String name;
        [JsonProperty]
        private UInt64 size;
        [JsonProperty]
        private DateTime? created_at;
        [JsonProperty]
        private DateTime? modified_at;

        public override String Id { get { return type + "s/" + id; } }
        public String BoxId { get { return id; } }
        public override String Name { get { return name; } }

        public override Icon Icon { get { return Properties.Resources.Box; } }
        // The root folder has no times.
        public override DateTime CreatedTime { get { return created_at ?? DefaultDate; } }
        public override DateTime UpdatedTime { get { return modified_at ?? DefaultDate; } }
        public override DateTime LastAccessedTime { get { return DefaultDate; } }
        public override UInt64 Size { get { return size; } }
        public override Boolean IsFolder { get { return type == "folder"; } }
        public override Boolean IsFile { get { return type == "file"; } }
    }
}
