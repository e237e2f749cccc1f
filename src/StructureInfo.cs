/*
 * Holds a structure's name and class ID, both set once by the constructor and exposed read-only.
 */
namespace TWCatTagProvider
{
    class StructureInfo
    {
        private string _name;
        private string _classId;

        public StructureInfo(string name, string classId)
        {
            _name = name;
            _classId = classId;
        }

        public string Name
        {
            get { return _name; }
        }

        public string ClassId
        {
            get { return _classId; }
        }
    }
}
