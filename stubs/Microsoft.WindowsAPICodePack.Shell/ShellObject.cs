// Stand-in for the Windows API Code Pack's shell types (not served): a shell item with its
// properties by canonical name, its thumbnail, and the shortcut (.lnk) reader that fills them.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject
    {
        readonly string name;

        internal ShellObject(string name, Dictionary<string, object> properties)
        {
            this.name = name;
            Properties = new ShellProperties(properties);
        }

        public ShellProperties Properties { get; }

        /// <summary>
        /// In this stub the thumbnail is the icon associated with the link target's file, not the
        /// shell's own thumbnail of the item as in the Code Pack.
        /// </summary>
        public ShellThumbnail Thumbnail => new ShellThumbnail((string)Properties.GetProperty("System.Link.TargetParsingPath").ValueAsObject);

        public override string ToString() => name;
    }

    public class ShellProperties
    {
        readonly Dictionary<string, object> properties;

        internal ShellProperties(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public IShellProperty GetProperty(string canonicalName)
        {
            properties.TryGetValue(canonicalName, out var value);
            return new ShellProperty { ValueAsObject = value };
        }
    }

    public interface IShellProperty
    {
        object ValueAsObject { get; }
    }

    class ShellProperty : IShellProperty
    {
        public object ValueAsObject { get; set; }
    }

    public class ShellThumbnail
    {
        readonly string path;

        internal ShellThumbnail(string path)
        {
            this.path = path;
        }

        public Icon SmallIcon => new Icon(Icon.ExtractAssociatedIcon(path), 16, 16);
    }

    static class Shortcut
    {
        /// <summary>
        /// Reads a shell link file: its target's local path and its arguments. The app's ID is its
        /// target, as the shell gives to shortcuts that name none.
        /// </summary>
        public static ShellObject Read(string path)
        {
            string target = null, arguments = null;
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.BaseStream.Position = 0x14;
                var flags = reader.ReadUInt32();
                reader.BaseStream.Position = 0x4C;
                if ((flags & 0x1) != 0)
                    reader.BaseStream.Position += reader.ReadUInt16();
                if ((flags & 0x2) != 0)
                {
                    var linkInfoStart = reader.BaseStream.Position;
                    var linkInfoSize = reader.ReadUInt32();
                    reader.BaseStream.Position = linkInfoStart + 16;
                    var localBasePathOffset = reader.ReadUInt32();
                    reader.BaseStream.Position = linkInfoStart + localBasePathOffset;
                    var bytes = new List<byte>();
                    for (byte b; localBasePathOffset != 0 && (b = reader.ReadByte()) != 0;)
                        bytes.Add(b);
                    target = bytes.Count > 0 ? Encoding.Default.GetString(bytes.ToArray()) : null;
                    reader.BaseStream.Position = linkInfoStart + linkInfoSize;
                }
                // The strings that follow: name, relative path, working folder, arguments.
                foreach (var flag in new uint[] { 0x4, 0x8, 0x10, 0x20 })
                {
                    if ((flags & flag) == 0)
                        continue;
                    var count = reader.ReadUInt16();
                    var text = (flags & 0x80) != 0 ? Encoding.Unicode.GetString(reader.ReadBytes(count * 2)) : Encoding.Default.GetString(reader.ReadBytes(count));
                    if (flag == 0x20)
                        arguments = text;
                }
            }

            return new ShellObject(Path.GetFileNameWithoutExtension(path), new Dictionary<string, object>
            {
                ["System.AppUserModel.ID"] = target,
                ["System.Link.TargetParsingPath"] = target,
                ["System.Link.Arguments"] = arguments,
            });
        }
    }
}
