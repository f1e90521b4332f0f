/*
 * Part of the server stand-in (see Server.cs): one account's folders and files, kept in memory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace CloudServer
{
    public class Item
    {
        public string Id;
        public string Name;
        public Item Parent;
        public byte[] Data;
        public byte[] Thumbnail;
        public DateTime Created = DateTime.UtcNow;
        public DateTime Updated = DateTime.UtcNow;
        public List<Item> Children = new List<Item>();

        public bool IsFolder { get { return Data == null; } }
        public long Size { get { return IsFolder ? Children.Sum(c => c.Size) : Data.Length; } }
    }

    public class Drive
    {
        /// <summary>
        /// Kept only in memory: each Drive starts with just its root and loses everything when the
        /// process ends, while the services keep their contents.
        /// </summary>
        readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        readonly string folderPrefix, filePrefix;
        int next;

        public Item Root { get; private set; }

        public Drive(string rootId, string rootName, string folderPrefix, string filePrefix)
        {
            this.folderPrefix = folderPrefix;
            this.filePrefix = filePrefix;
            Root = new Item { Id = rootId, Name = rootName };
            items[rootId] = Root;
        }

        public Item Get(string id)
        {
            Item item;
            return items.TryGetValue(id, out item) ? item : null;
        }

        public Item Find(Item folder, string name)
        {
            // Names are compared case-sensitively here, so A.txt and a.txt can sit side by side;
            // the services treat names that differ only in case as the same.
            return folder.Children.FirstOrDefault(c => c.Name == name);
        }

        /// <summary>
        /// data null makes a folder. An image gets a thumbnail that fits in 176 x 176.
        /// </summary>
        public Item Add(Item parent, string name, byte[] data)
        {
            Item item = new Item { Id = (data == null ? folderPrefix : filePrefix) + ++next, Name = name, Parent = parent, Data = data };
            if (data != null)
                item.Thumbnail = MakeThumbnail(data);
            items[item.Id] = item;
            parent.Children.Add(item);
            return item;
        }

        public void Remove(Item item)
        {
            foreach (Item child in item.Children.ToArray())
                Remove(child);
            item.Parent.Children.Remove(item);
            items.Remove(item.Id);
        }

        public void Move(Item item, Item parent, string name)
        {
            item.Parent.Children.Remove(item);
            parent.Children.Add(item);
            item.Parent = parent;
            item.Name = name;
            item.Updated = DateTime.UtcNow;
        }

        public Item Copy(Item item, Item parent, string name)
        {
            Item copy = Add(parent, name, item.Data);
            foreach (Item child in item.Children.ToArray())
                Copy(child, copy, child.Name);
            return copy;
        }

        static byte[] MakeThumbnail(byte[] data)
        {
            Image image;
            try
            {
                image = Image.FromStream(new MemoryStream(data));
            }
            catch (ArgumentException)
            {
                return null;
            }
            using (image)
            {
                double zoom = Math.Min(1, 176.0 / Math.Max(image.Width, image.Height));
                using (Bitmap thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * zoom)), Math.Max(1, (int)(image.Height * zoom))))
                {
                    MemoryStream png = new MemoryStream();
                    thumbnail.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
        }
    }
}
