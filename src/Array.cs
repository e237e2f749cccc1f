/*
 * Looks up an array data type by name in the loaded type XML and turns it into Info entries. The
 * constructor builds the lookup path. GetArray reads each ArrayInfo dimension, records its lower
 * bound in LBounds and builds a bracketed list of upper bounds, so LBounds is filled only after
 * GetArray runs. It then describes the element type either as one entry or by member expansion
 * through Symbols.FillMemberList. IsEndStructure reports whether the element type needs no further
 * expansion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace TWCatTagProvider
{
    class Array
    {
        private string _path;
        private string _type;

        private List<Info> _arrays = new List<Info>();

        /// <summary>
        /// The lower bound of each dimension, filled by GetArray.
        /// </summary>
        public List<int> LBounds = new List<int>();

        public Array(string type)
        {
            _type = type;
            // XPath 1.0 has no lower-case function, so translate folds the ASCII letters of Name
            // to match the lowered type name.
            _path = "descendant::DataTypes/DataType[translate(Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')='" + type.ToLower() + "']";
        }

        public bool IsEndStructure()
        {
            XPathNavigator xPathNav = XPathNodeExtensions.SelectSingleNodeFast(_path);

            // The second child of the DataType holds the element type. It counts as an end when it
            // has no attributes or names a STRING type; an unknown type gives false.
            return (xPathNav != null && xPathNav.MoveToFirstChild() && xPathNav.MoveToNext() && (!xPathNav.HasAttributes || xPathNav.Value.Contains("STRING")));
        }

        public Info[] GetArray(ref Stack<string> alreadyVisited)
        {
            XPathNavigator xPathNav = XPathNodeExtensions.SelectSingleNodeFast(_path);

            if (xPathNav != null && xPathNav.HasChildren && _type.Contains("ARRAY ["))
            {
                XPathNodeIterator itrArray = xPathNav.Select("ArrayInfo");
                if (itrArray != null)
                {
                    string nameTable = "[";
                    while (itrArray.MoveNext())
                    {
                        int lBound = Convert.ToInt32(itrArray.Current.SelectSingleNode("LBound").Value);
                        int elements = Convert.ToInt32(itrArray.Current.SelectSingleNode("Elements").Value);
                        // Upper bound is lBound + elements - 1, so LBound 1 with 3 elements gives
                        // 3, and two such dimensions give "[3,3]". CurrentPosition starts at 1, so
                        // no comma follows the last dimension.
                        nameTable += (lBound + elements - 1).ToString();
                        LBounds.Add(lBound);
                        if (itrArray.CurrentPosition < itrArray.Count)
                            nameTable += ",";
                    }
                    nameTable += "]";

                    XPathNavigator xPathNav2 = xPathNav.Clone();
                    if (xPathNav2.MoveToFirstChild() && xPathNav2.MoveToNext())
                    {
                        _type = xPathNav2.Value;
                        if (xPathNav2.HasAttributes && !_type.Contains("STRING("))
                            Symbols.FillMemberList(_arrays, nameTable, _type, Symbols.GetClassID(xPathNav), null, ref alreadyVisited);
                        else
                            _arrays.Add(new Info(nameTable, _type, "", Symbols.GetStrLength(_type)));
                    }
                }
            }
            return _arrays.ToArray();
        }
    }
}
