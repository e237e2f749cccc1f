/*
 * Resolves a data type by its GUID and reads its members. GetPath finds the Name element carrying
 * the GUID and turns its text into a case-insensitive DataType path. GetSubItems selects the
 * entries under that DataType. GetMembers hands each named entry to SymbolsTMC.FillList, which
 * fills one growing list. IsEndStructure reports whether no member needs deeper expansion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace TWCatTagProvider
{
    class MemberTMC
    {
        private string _pathDecoration;
        private List<Info> _members = new List<Info>();

        public MemberTMC(string classId)
        {
            _pathDecoration = "descendant::DataTypes/DataType/Name[@GUID='" + classId + "']";
        }

        public Info[] GetMembers(bool isEndMembers, ref Stack<string> alreadyVisited)
        {
            XPathNodeIterator itrSubItems = GetSubItems();

            if (itrSubItems != null)
            {
                XPathNavigator xPathNav2;
                foreach (XPathNavigator xPathNav in itrSubItems)
                {
                    if (xPathNav.HasChildren)
                    {
                        xPathNav2 = xPathNav.Clone();
                        // Only entries whose first child is a Name element are used, and the
                        // sibling after it supplies the type string.
                        if (xPathNav2.MoveToFirstChild() && xPathNav2.Name == "Name")
                        {
                            string name = xPathNav2.Value;

                            xPathNav2.MoveToNext();
                            SymbolsTMC.FillList(_members, xPathNav, name, xPathNav2.Value, isEndMembers, ref alreadyVisited);
                        }
                    }
                }
            }
            return _members.ToArray();
        }

        public bool IsEndStructure()
        {
            XPathNodeIterator itrSubItems = GetSubItems();

            // An empty or missing member list counts as not an end, so a type with nothing found
            // is still sent for expansion.
            if (itrSubItems == null || itrSubItems.Count == 0)
                return false;

            XPathNavigator xPathNav2;

            foreach (XPathNavigator xPathNav in itrSubItems)
            {
                if (xPathNav.HasChildren)
                {
                    xPathNav2 = xPathNav.Clone();
                    xPathNav2.MoveToFirstChild();
                    xPathNav2.MoveToNext();
                    string type = xPathNav2.Value;

                    // A class member makes the type non-final; an array member does so only when
                    // its element type is itself not an end.
                    if (SymbolsTMC.IsClassOrArray(xPathNav))
                    {
                        if (Symbols.IsArray(type))
                        {
                            Array array = new Array(type);
                            if (!array.IsEndStructure())
                                return false;
                        }
                        else
                            return false;
                    }
                }
            }
            return true;
        }

        public string GetPath()
        {
            XPathNavigator xPathNav = XPathNodeExtensions.SelectSingleNodeFast(_pathDecoration);

            if (xPathNav == null)
                return ""; // "" => EmptyNodeIterator() Not crash

            return "descendant::DataTypes/DataType[translate(Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')='" + xPathNav.Value.ToLower() + "']";
        }

        private XPathNodeIterator GetSubItems()
        {
            string path = GetPath();

            if (path == "")
                return new EmptyNodeIterator();

            XPathNavigator xPathNav_Result = XPathNodeExtensions.SelectSingleNodeFast(path);
            
            // A name found by GUID but with no matching DataType gives null rather than an empty
            // iterator.
            if (xPathNav_Result == null)
                return null;

            // For an enumeration the matching DataType nodes themselves are returned instead of
            // SubItem children, so GetMembers reads their Name and the sibling after it.
            if (xPathNav_Result.Select("EnumInfo").Count > 0)
                return XPathNodeExtensions.SelectNodesFast(path);

            return xPathNav_Result.Select("SubItem");
        }
    }
}
