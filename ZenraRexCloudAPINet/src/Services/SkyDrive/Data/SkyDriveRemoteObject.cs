/*
 * Maps Live REST API JSON onto the library's RemoteObject. With opt-in serialization, Json.NET
 * fills only the fields marked JsonProperty, matching them to the JSON keys by their field names,
 * and the public properties just read those fields. A folder listing deserializes into
 * RemoteObjectListContainer, whose data array is handed out as RemoteObject[]. Each object's
 * images list gives its thumbnail addresses.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using ZenraRex.CloudAPINet.Data;

namespace ZenraRex.CloudAPINet.Services.SkyDrive.Data
{
    /// <summary>
    /// A file, folder or album as the Live REST API describes it. Folders and albums are folders;
    /// every other type is a file.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class SkyDriveRemoteObject : RemoteObject
    {
        /// <summary>
        /// Set only by Json.NET during deserialization; a key missing from the JSON leaves its
        /// field at the default (null, zero or DateTime.MinValue).
        /// </summary>
        [JsonProperty]
        private String id;
        [JsonProperty]
        private String name;
        [JsonProperty]
        private String parent_id;
        [JsonProperty]
        private String upload_location;
        [JsonProperty]
        private String source;
        [JsonProperty]
        private ImageInfo[] images;
        [JsonProperty]
        private ObjectType type;
        [JsonProperty]
        private UInt64 size;
        [JsonProperty]
        private DateTime created_time;
        [JsonProperty]
        private DateTime updated_time;

        public override String Id { get { return id; } }
        public override String Name { get { return name; } }
        public String ParentId { get { return parent_id; } }
        public String UploadLocation { get { return upload_location; } }
        public String Source { get { return source; } }
        public ImageInfo[] Images { get { return images; } }
        /// <summary>
        /// Has no JsonProperty, so deserialization never sets it; it stays false until code assigns
        /// it.
        /// </summary>
        public Boolean IsRoot { get; set; }

        public override Icon Icon { get { return Properties.Resources.SkyDrive; } }
        public override DateTime CreatedTime { get { return created_time; } }
        public override DateTime UpdatedTime { get { return updated_time; } }
        public override DateTime LastAccessedTime { get { return DefaultDate; } }
        public override UInt64 Size { get { return size; } }
        /// <summary>
        /// A type of folder or album gives true and any other type gives false; IsFile is always
        /// the inverse.
        /// </summary>
        public override Boolean IsFolder { get { return type == ObjectType.Folder || type == ObjectType.Album; } }
        public override Boolean IsFile { get { return !IsFolder; } }
    }

    /// <summary>
    /// One entry of an object's "images" list.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ImageInfo
    {
        [JsonProperty]
        private String source;
        [JsonProperty]
        private ImageType type;

        public String Source { get { return source; } }
        public ImageType Type { get { return type; } }
    }

    /// <summary>
    /// The body of a folder listing.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class RemoteObjectListContainer
    {
        [JsonProperty]
        private SkyDriveRemoteObject[] data;

        /// <summary>
        /// Array covariance lets the SkyDriveRemoteObject[] pass as RemoteObject[] without copying;
        /// storing any other RemoteObject into it throws ArrayTypeMismatchException, and a missing
        /// data key gives null.
        /// </summary>
        public RemoteObject[] Data { get { return data; } }
    }
}
