/*
 * Part of the server stand-in (see Server.cs): the Box API 2.0, its upload address and its sign-in
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class Server
    {
        public readonly Drive Box = new Drive("0", "All Files", "", "");

        void HandleBox(HttpListenerContext c, string[] path)
        {
            switch (path[0])
            {
                case "authorize":
                    Authorize(c, "box");
                    return;
                case "token":
                    Token(c, "box");
                    return;
                case "upload":
                case "2.0":
                    if (Authorized(c, "box"))
                        break;
                    return;
                default:
                    Fail(c, "box", 404, "not_found", "There is no such address.");
                    return;
            }
            string method = c.Request.HttpMethod;
            // Any method and any path under upload is taken as a new file in the parent named by
            // attributes; Box itself takes new files only by POST to its files/content address.
            if (path[0] == "upload")
            {
                Dictionary<string, byte[]> parts = ReadMultipart(c);
                JObject attributes = JObject.Parse(Encoding.UTF8.GetString(parts["attributes"]));
                Item folder = BoxItem("folders", (string)attributes["parent"]["id"]);
                if (folder != null && Free(c, folder, (string)attributes["name"], null))
                    Reply(c, 201, new JObject { ["total_count"] = 1, ["entries"] = new JArray(BoxObject(Box.Add(folder, (string)attributes["name"], parts["file"]))) });
                else if (folder == null)
                    Fail(c, "box", 404, "not_found", "There is no such folder.");
                return;
            }

            JObject body = method == "POST" || method == "PUT" ? JObject.Parse(Encoding.UTF8.GetString(ReadBody(c))) : null;
            Item item = path.Length > 2 ? BoxItem(path[1], path[2]) : null;
            Item parent = body != null && body["parent"] != null ? BoxItem("folders", (string)body["parent"]["id"]) : null;
            string name = body == null ? null : (string)body["name"] ?? (item == null ? null : item.Name);
            string call = method + " " + string.Join("/", path.Skip(1).Select((segment, i) => i == 1 ? "*" : segment));
            if ((path.Length > 2 && item == null) || (body != null && body["parent"] != null && parent == null))
            {
                Fail(c, "box", 404, "not_found", "There is no such item.");
                return;
            }
            switch (call)
            {
                case "POST folders":
                    if (Free(c, parent, name, null))
                        Reply(c, 201, BoxObject(Box.Add(parent, name, null)));
                    break;
                case "GET folders/*":
                case "GET files/*":
                    Reply(c, 200, BoxObject(item));
                    break;
                case "GET folders/*/items":
                    int offset = int.Parse(c.Request.QueryString["offset"] ?? "0"), limit = int.Parse(c.Request.QueryString["limit"] ?? "100");
                    Reply(c, 200, new JObject
                    {
                        ["total_count"] = item.Children.Count,
                        ["offset"] = offset,
                        ["limit"] = limit,
                        ["entries"] = new JArray(item.Children.Skip(offset).Take(Math.Min(limit, 1000)).Select(BoxObject)),
                    });
                    break;
                case "GET files/*/content":
                    Reply(c, 200, item.Data, "application/octet-stream");
                    break;
                // A thumbnail is either sent at once or refused with 404; Box can also answer 202
                // while it is still making one.
                case "GET files/*/thumbnail.png":
                    if (item.Thumbnail != null)
                        Reply(c, 200, item.Thumbnail, "image/png");
                    else
                        Fail(c, "box", 404, "not_found", "There is no thumbnail for this file.");
                    break;
                case "PUT folders/*":
                case "PUT files/*":
                    // Nothing stops a folder from being moved into itself or one of its own
                    // subfolders, which Box refuses.
                    if (Free(c, parent ?? item.Parent, name, item))
                    {
                        Box.Move(item, parent ?? item.Parent, name);
                        Reply(c, 200, BoxObject(item));
                    }
                    break;
                case "POST folders/*/copy":
                case "POST files/*/copy":
                    if (Free(c, parent, name, null))
                        Reply(c, 201, BoxObject(Box.Copy(item, parent, name)));
                    break;
                case "DELETE folders/*":
                case "DELETE files/*":
                    if (item == Box.Root)
                        Fail(c, "box", 403, "access_denied_insufficient_permissions", "The root can't be deleted.");
                    else if (item.Children.Count > 0 && c.Request.QueryString["recursive"] != "true")
                        Fail(c, "box", 400, "folder_not_empty", "The folder is not empty.");
                    else
                    {
                        Box.Remove(item);
                        Reply(c, 204, (JToken)null);
                    }
                    break;
                default:
                    Fail(c, "box", 405, "method_not_allowed", "The method is not supported here.");
                    break;
            }
        }

        Item BoxItem(string kind, string id)
        {
            Item item = Box.Get(id);
            return item != null && item.IsFolder == (kind == "folders") ? item : null;
        }

        /// <summary>
        /// A name in use in the folder, by another item than self, is answered with 409.
        /// </summary>
        bool Free(HttpListenerContext c, Item folder, string name, Item self)
        {
            Item same = Box.Find(folder, name);
            if (same == null || same == self)
                return true;
            Fail(c, "box", 409, "item_name_in_use", "Item with the same name already exists");
            return false;
        }

        static string BoxTime(Item item, DateTime time)
        {
            return item.Parent == null ? null : time.ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'");
        }

        static JObject BoxObject(Item item)
        {
            // Only a few fields of Box's item object are sent; others, such as etag, sequence_id
            // and path_collection, are absent.
            return new JObject
            {
                ["type"] = item.IsFolder ? "folder" : "file",
                ["id"] = item.Id,
                ["name"] = item.Name,
                ["size"] = item.Size,
                ["created_at"] = BoxTime(item, item.Created),
                ["modified_at"] = BoxTime(item, item.Updated),
                ["parent"] = item.Parent == null ? null : new JObject { ["type"] = "folder", ["id"] = item.Parent.Id, ["name"] = item.Parent.Name },
            };
        }

        /// <summary>
        /// The parts of a multipart/form-data body by name. Latin-1 maps each byte to one char, so
        /// file contents pass through unchanged.
        /// </summary>
        static Dictionary<string, byte[]> ReadMultipart(HttpListenerContext c)
        {
            Encoding bytes = Encoding.GetEncoding(28591);
            string boundary = "--" + c.Request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
            foreach (string part in bytes.GetString(ReadBody(c)).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int head = part.IndexOf("\r\n\r\n");
                Match name = head < 0 ? Match.Empty : Regex.Match(part.Substring(0, head), "name=\"([^\"]*)\"");
                if (name.Success)
                    parts[name.Groups[1].Value] = bytes.GetBytes(part.Substring(head + 4, part.Length - head - 6));
            }
            return parts;
        }
    }
}
