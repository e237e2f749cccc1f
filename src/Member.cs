using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace TWCatTagProvider
{
    /// <summary>
    /// Lists the members of a data type of a .tpy file, found by its name, or by its Decoration
    /// (classId) once one is given.
    /// </summary>
    class Member
    {
        private string _path;
        private List<Info> _members = new List<Info>();

        public Member(string type)
        {
            // Looked up ignoring case, as Array does.
            _path = "descendant::DataTypes/DataType[translate(Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')='" + type.ToLower() + "']";
        }

        public void UseClassID(string classId)
        {
            if (!String.IsNullOrEmpty(classId))
                _path = "descendant::DataTypes/DataType[Name/@Decoration='" + classId + "']";
        }

        public Info[] GetMembers(bool isEndMembers, ref Stack<string> alreadyVisited)
        {
            XPathNodeIterator itrSubItems = GetSubItems();

            if (itrSubItems != null)
            {
                foreach (XPathNavigator xPathNav in itrSubItems)
                {
                    if (xPathNav.HasChildren)
                    {
                        XPathNavigator xPathNav2 = xPathNav.Clone();
                        // The first child is the member's name, the next its type.
                        if (xPathNav2.MoveToFirstChild() && xPathNav2.Name == "Name")
                        {
                            string name = xPathNav2.Value;
                            xPathNav2.MoveToNext();
                            Symbols.FillList(_members, xPathNav, name, xPathNav2.Value, isEndMembers, ref alreadyVisited);
                        }
                    }
                }
            }
            return _members.ToArray();
        }

        /// <summary>
        /// True when no member is a class, or an array whose elements can still be expanded.
        /// </summary>
        public bool IsEndStructure()
        {
            XPathNodeIterator itrSubItems = GetSubItems();

            if (itrSubItems == null || itrSubItems.Count == 0)
                return false;

            foreach (XPathNavigator xPathNav in itrSubItems)
            {
                if (Symbols.IsClassOrArray(xPathNav))
                {
                    XPathNavigator xPathNav2 = xPathNav.Clone();
                    xPathNav2.MoveToFirstChild();
                    xPathNav2.MoveToNext();
                    if (!Symbols.IsArray(xPathNav2.Value) || !new Array(xPathNav2.Value).IsEndStructure())
                        return false;
                }
            }
            return true;
        }

        public string GetPath()
        {
            return _path;
        }

        private XPathNodeIterator GetSubItems()
        {
            XPathNavigator xPathNav_Result = XPathNodeExtensions.SelectSingleNodeFast(_path);

            if (xPathNav_Result == null)
                return null;

            // An enumeration is its own only item.
            if (xPathNav_Result.Select("EnumInfo").Count > 0)
                return XPathNodeExtensions.SelectNodesFast(_path);

            return xPathNav_Result.Select("SubItem");
        }
    }
}
