// Stand-in for the data types of the host program's SDK (TagSourceLibrary.Data), which no
// registry serves: only what the plug-in uses.
using System.Collections.Generic;
using System.Linq;

namespace TagSourceLibrary.Data
{
    /// <summary>
    /// The M types are the types of published tags; the others are the types of structure members.
    /// </summary>
    public enum TagType
    {
        Unknown, Bool, Int, Float, String, Pointer,
        MBool, MLInt, MDouble, MEString, MCloadURL, MStructure
    }

    public class Tag
    {
        public string SourceName { get; set; }
        public int Size { get; set; }
        public TagType Type { get; set; }
        public string BrowseName { get; set; }
        public string StructureName { get; set; }
        public string TargetName { get; set; }
        public string CommUrl { get; set; }
    }

    public class Member
    {
        public Member(string name, string browseName, TagType type, string commUrl)
        {
            Name = name;
            BrowseName = browseName;
            Type = type;
            CommUrl = commUrl;
        }

        public string Name { get; }
        public string BrowseName { get; }
        public TagType Type { get; }
        public string CommUrl { get; }
    }

    /// <summary>
    /// The layout of one structure: its members by name, in the order they were added.
    /// </summary>
    public class Structure
    {
        private readonly OrderedDictionary<string, Member> _members = new OrderedDictionary<string, Member>();

        public void Add(string name, Member member)
        {
            _members.Add(name, member);
        }

        public Member this[string name]
        {
            get { return _members[name]; }
            set { _members[name] = value; }
        }

        public Member[] Members
        {
            get { return _members.Values.ToArray(); }
        }
    }

    public static class CommURL
    {
        public enum Action { ReadWrite }
        public enum Scan { Cyclic }

        public static string StringFromParams(string device, string address, int count, int offset, Action action, Scan scan, string name)
        {
            return string.Join("|", device, address, count, offset, action, scan, name);
        }
    }

    public static class PlaceHolders
    {
        /// <summary>
        /// The text that stands for the index of array dimension n in a tag name.
        /// </summary>
        public static string GetArrayIndex(int n)
        {
            return "%%i" + n + "%%";
        }
    }
}
