using TagSourceLibrary.Data;

namespace TWCatTagProvider
{
    /// <summary>
    /// One flat symbol entry: a scalar, an array element or a structure member, with the address
    /// it is read at when that is not its name.
    /// </summary>
    class Info
    {
        private string _name;
        private string _type;
        private string _classId;
        private string _address;
        private int? _strLength;

        public Info(string name, string type)
            : this(name, type, "", null, null)
        {
        }

        public Info(string name, string type, string classId, int? strLength)
            : this(name, type, classId, null, strLength)
        {
        }

        public Info(string name, string type, string classId, string address, int? strLength)
        {
            _name = name;
            _type = type;
            _classId = classId;
            _address = address;
            _strLength = strLength;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Type
        {
            get { return _type; }
        }

        public string ClassId
        {
            get { return _classId; }
        }

        public int? StrLength
        {
            get { return _strLength; }
        }

        /// <summary>
        /// The address, or else the name; a string carries its length, e.g. "a[1,2]:80".
        /// </summary>
        public string MemberCommURL
        {
            get
            {
                string address = _address ?? _name;
                return _strLength.HasValue ? address + ':' + _strLength : address;
            }
        }

        public TagType ConvertedType()
        {
            return Symbols.GetConvertedType(_type);
        }
    }
}
