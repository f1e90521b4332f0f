using System.ComponentModel;

namespace ZenraRex.CloudAPINet.Services.SkyDrive.Data
{
    /// <summary>
    /// Each Description holds the member's lowercase text form. Unknown is the catch-all.
    /// </summary>
    public enum ObjectType
    {
        /// <summary>
        /// Folder
        /// </summary>
        [DescriptionAttribute("folder")]
        Folder,

        /// <summary>
        /// Albumn
        /// </summary>
        [DescriptionAttribute("album")]
        Album,

        /// <summary>
        /// File
        /// </summary>
        [DescriptionAttribute("file")]
        File,

        /// <summary>
        /// Photo
        /// </summary>
        [DescriptionAttribute("photo")]
        Photo,

        /// <summary>
        /// Audio
        /// </summary>
        [DescriptionAttribute("audio")]
        Audio,

        /// <summary>
        /// Video
        /// </summary>
        [DescriptionAttribute("video")]
        Video,

        /// <summary>
        /// Unknown type
        /// </summary>
        [DescriptionAttribute("unknown")]
        Unknown
    }

    public enum ImageType
    {
        /// <summary>
        /// The buil-in Picasa image
        /// </summary>
        [DescriptionAttribute("normal")]
        Normal,

        /// <summary>
        /// The cover image for a Picasa album
        /// </summary>
        [DescriptionAttribute("album")]
        Album,

        /// <summary>
        /// The thumbnail image, cropped and scaled
        /// </summary>
        [DescriptionAttribute("thumbnail")]
        Thumbnail,

        /// <summary>
        /// The full size image
        /// </summary>
        [DescriptionAttribute("full")]
        Full,

        /// <summary>
        /// If any other
        /// </summary>
        [DescriptionAttribute("unkonwn")]
        Unknown
    }

    /// <summary>
    /// Description strings equal the member names.
    /// </summary>
    public enum Access
        {
        [DescriptionAttribute("PeopleISelected")]
	    PeopleISelected,
        [DescriptionAttribute("JustMe")]
	    JustMe,
        [DescriptionAttribute("Everyone")]
	    Everyone,
        [DescriptionAttribute("Friends")]
	    Friends,
        [DescriptionAttribute("MyFriendsAndTheirFriends")]
	    MyFriendsAndTheirFriends,
        [DescriptionAttribute("PeopleWithALink")]
	    PeopleWithALink,
        [DescriptionAttribute("Unknown")]
	    Unknown
    };
}
