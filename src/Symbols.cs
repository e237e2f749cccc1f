/*
 * Turns the XML type description of a variable into flat Info entries and maps type names to tag
 * types. FillList classifies the node: pointers, function blocks, enums and repeated types become
 * a single POINTER entry, and simple types become one entry with an optional string length. Arrays
 * are expanded through Array and structures through FillMemberList, with the alreadyVisited stack
 * carrying the chain of types across these recursive calls. The node helpers read the second
 * child, which holds the type string and its attributes. GetConvertedType matches upper-cased
 * names against the fixed type lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace TWCatTagProvider
{
    class Symbols
    {
        #region Supported Datatypes in Interactive Mode
        private static string[] _boolTypes = new string[] 
        {
            "BOOL"
        };

        private static string[] _intTypes = new string[] 
        {
            "BYTE", "WORD", "DWORD","USINT" ,"SINT","UINT","INT", "UDINT", "DINT","OTCID"
        };

        private static string[] _realTypes = new string[] 
        {
            "REAL", "LREAL"
        };

        /// <summary>
        /// Date, time and 64-bit integer types are reported as String tags.
        /// </summary>
        private static string[] _stringTypes = new string[] 
        {
            "STRING", "TIME", "DATE", "TIME_OF_DAY", "DT", "DATE_AND_TIME", "LTIME", "WSTRING",
            "ULINT","LINT","LWORD","TOD"
        };

        private static string[] _pointerTypes = new string[] 
        {
            "POINTER"
        };
        #endregion

        /// <summary>
        /// alreadyVisited holds the chain of types currently being expanded. Every path after the
        /// loop check pushes exactly once and pops once before it returns.
        /// </summary>
        public static void FillList(List<Info> listInfo, XPathNavigator xPathNav, string name, string type, bool isEndMember, ref Stack<string> alreadyVisited)
        {
            // Infinite loop detected!
            if(alreadyVisited.Contains(type) && IsClassOrArray(xPathNav) && GetConvertedType(type) == TagSourceLibrary.Data.TagType.Unknown)
            {
                // A type already being expanded higher up the chain is cut off as POINTER. Basic
                // types and non-class nodes are exempt, so only structure or array recursion is
                // stopped.
                listInfo.Add(new Info(name, "POINTER"));
                return;
            }
            alreadyVisited.Push(type);
           
            // Pointers, function blocks and enums are not expanded; each becomes one POINTER entry
            // under the variable's name.
            if (IsPointer(xPathNav) || IsPointer(type))
            { 
                listInfo.Add(new Info(name, "POINTER"));
                alreadyVisited.Pop();
                return;
            }
            if (IsFunctionBlock(xPathNav))
            {
                listInfo.Add(new Info(name, "POINTER"));
                alreadyVisited.Pop();
                return;
            }
            if (IsEnum(xPathNav))
            {
                listInfo.Add(new Info(name, "POINTER"));
                alreadyVisited.Pop();
                return;
            }
            // strLength stays null unless a STRING(n) type is found below.
            int? strLength = null;
            if (!IsClassOrArray(xPathNav))
            {
                // A simple STRING(n) keeps its length separately, e.g. "STRING(80)" becomes type
                // "STRING" with length 80.
                if (type.Contains("STRING("))
                {
                    strLength = GetStrLength(type);
                    type = "STRING";
                }
                else
                {
                    int pos1 = type.IndexOf('(');
                    int pos2 = type.IndexOf(')');
                    // Other types lose a parenthesised suffix when "(" is not the first character,
                    // e.g. "X(1..5)" becomes "X".
                    if (pos1 > 0 && pos2 > 0)
                    {
                       type = type.Substring(0, pos1);
                    }
                }
                listInfo.Add(new Info(name, type, "", strLength));
            }
            else
            {
                if (IsArray(type))
                {
                    Array arrayExt = new Array(type);
                    // GetArray receives the same stack, so any member expansion it triggers sees
                    // the current chain of types.
                    Info[] infoArray = arrayExt.GetArray(ref alreadyVisited);

                    if (isEndMember)    // Add every element of the current (last) array
                    {
                        foreach (Info info in infoArray)
                        {
                            // The last bracket pair of the entry name holds the upper bounds from
                            // Array.GetArray, e.g. "[3,1]" gives two dimensions with maxima 3 and
                            // 1.
                            int posArrayStart = info.Name.LastIndexOf('['),
                                posArrayEnd = info.Name.LastIndexOf(']');

                            string[] dimensionArray = info.Name.Substring(posArrayStart + 1, posArrayEnd - (posArrayStart + 1))
                                .Split(',');

                            int dimension = dimensionArray.Length;
 
                            int[] maxIndices = new int[dimension];
                            for (int j = 0; j < dimension; j++)
                                maxIndices[j] = Convert.ToInt32(dimensionArray[j]);

                            bool overflowError = false;
                            List <string> subScript = new List<string>();
                            List<string> browseIndices = new List<string>();

                            // Only one to three dimensions are enumerated; any other count
                            // produces no entries for this Info.
                            switch (dimension)
                            {
                                case 1:
                                    // A negative upper bound makes the whole array a single
                                    // POINTER entry instead of its elements.
                                    if (maxIndices[0] < 0)
                                        overflowError = true;
                                    // Indices run from LBound to the upper bound. For example,
                                    // ARRAY [1..3] gives the indices 1 to 3.
                                    for (int i = arrayExt.LBounds[0]; i <= maxIndices[0]; i++)
                                    {
                                        subScript.Add(i + "_");
                                        browseIndices.Add(i.ToString());
                                    }
                                    break;
                                case 2:
                                    if (maxIndices[0] < 0 || maxIndices[1] < 0)
                                        overflowError = true;
                                    // Indices run in row-major order: with LBounds 0 and 0 and
                                    // maxima [1,1], subscripts run 0_0_, 0_1_, 1_0_, 1_1_, with
                                    // browse indices "0,0" through "1,1".
                                    for (int i = arrayExt.LBounds[0]; i <= maxIndices[0]; i++)
			                        {
                                       for (int j = arrayExt.LBounds[1]; j <= maxIndices[1]; j++) 
		                                {
				                            subScript.Add(i + "_" + j + "_");
		                                    browseIndices.Add(i.ToString() + "," + j.ToString());
		                                }
			                        }
               
                                    break;
                                case 3:
                                    if (maxIndices[0] < 0 || maxIndices[1] < 0 || maxIndices[2] < 0)
                                        overflowError = true;

                                    for (int i = arrayExt.LBounds[0]; i <= maxIndices[0]; i++)
			                        {
                                       for (int j = arrayExt.LBounds[1]; j <= maxIndices[1]; j++) 
		                                {
                                           for (int k = arrayExt.LBounds[2]; k <= maxIndices[2]; k++)
		                                   {
				                                subScript.Add(i + "_" + j + "_" + k + "_");
		                                        browseIndices.Add(i.ToString() + "," + j.ToString() + "," + k.ToString());
                                           }
                                        }
			                        }
                                    break;
                            }

                            if (overflowError)
                            {
                                listInfo.Add(new Info(name, "POINTER"));
                            }
                            else
                            {
                                for (int i=0; i<subScript.Count; i++)
                                {
                                    strLength = GetStrLength(type);

                                    // Each element gets a flat name and a bracketed browse path:
                                    // name "arr" and subscript "2_" give "arr_2_" and "arr[2]".
                                    listInfo.Add(new Info(name + "_" + subScript[i], info.Type, "", name + "[" + browseIndices[i] + "]", strLength));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without end expansion, Array's entries are kept as produced and prefixed
                        // with the variable name, e.g. "arr" and "[9].x" give "arr[9].x".
                        foreach (Info info in infoArray)
                        {
                            string sType = info.Type;
                            if (info.Type.Contains("STRING("))
                            {
                                strLength = GetStrLength(type);
                                sType = "STRING";
                            }
                            listInfo.Add(new Info(name + info.Name, sType, info.ClassId, info.StrLength));
                        }
                    }
                }
                else
                {
                    // In the structure branch a STRING(n) type is still reduced to STRING with its
                    // length before being handed to FillMemberList.
                    if (type.Contains("STRING("))
                    {
                        strLength = GetStrLength(type);
                        type = "STRING";
                    }

                    FillMemberList(listInfo, name, type, GetClassID(xPathNav), strLength, ref alreadyVisited);
                }
            }

            // The Count check keeps Pop from throwing if the stack was emptied during nested
            // expansion.
            if (alreadyVisited.Count != 0)
                alreadyVisited.Pop();
        }

        /// <summary>
        /// Expands a structure type. When Member reports that the type is not an end structure,
        /// each of its members is added as "name." plus the member name. Otherwise the variable
        /// stays one entry, and when the DataType has EnumInfo the type is read from its second
        /// child.
        /// </summary>
        public static void FillMemberList(List<Info> listInfo, string name, string type, string classID, int? strLength, ref Stack<string> alreadyVisited)
        {
            Member memberExt = new Member(type);
            memberExt.UseClassID(classID);

            if (!memberExt.IsEndStructure())
            {
                Info[] members = memberExt.GetMembers(false, ref alreadyVisited);
                foreach (Info info in members)
                    listInfo.Add(new Info(name + '.' + info.Name, info.Type, info.ClassId, info.StrLength));
                return;
            }
            XPathNavigator xPathNav = XPathNodeExtensions.SelectSingleNodeFast(memberExt.GetPath());
            if (xPathNav != null)
            {
                if (xPathNav.Select("EnumInfo").Count > 0)
                {
                    xPathNav.MoveToFirstChild();
                    xPathNav.MoveToNext();
                    listInfo.Add(new Info(name, xPathNav.Value, classID, strLength));
                    return;
                }
            }
            listInfo.Add(new Info(name, type, classID, strLength));
        }

        /// <summary>
        /// A node counts as class or array when its second child has attributes. STRING(n) counts
        /// only inside an ARRAY, and pointers and types with a parenthesised part do not count.
        /// </summary>
        public static bool IsClassOrArray(XPathNavigator xPathNav)
        {
            if (xPathNav != null && xPathNav.HasChildren)
            {
                XPathNavigator xPathNav2 = xPathNav.Clone();
                if (xPathNav2.MoveToFirstChild() && xPathNav2.MoveToNext())
                {
                    if (xPathNav2.HasAttributes)
                    {
                        if (xPathNav2.Value.Contains("STRING(") == true)
                        {
                            if (xPathNav2.Value.Contains("ARRAY ["))
                                return true;
                            return false;
                        }
                        // Pointer
                        if (IsPointer(xPathNav))
                            return false;

                        // Enum
                        if ((xPathNav2.Value.IndexOf('(') > 0) && (xPathNav2.Value.IndexOf(')') > 0))
                            return false;
                        
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool IsArray(string type)
        {
            return type.Contains("ARRAY [");
        }

        /// <summary>
        /// Returns the value of the second child's Decoration attribute, with the name matched in
        /// any letter case, or an empty string when the node, child or attribute is absent.
        /// </summary>
        public static string GetClassID(XPathNavigator xPathNav)
        {
            if (xPathNav != null)
            {
                XPathNavigator xPathNav2 = xPathNav.Clone();
                if (xPathNav2.MoveToFirstChild() && xPathNav2.MoveToNext())
                {
                    if (xPathNav2.HasAttributes || xPathNav2.Value.Contains("STRING(") == false)
                    {
                        if (xPathNav2.MoveToFirstAttribute())
                        {
                            do
                            {
                                if (String.Compare(xPathNav2.Name, "Decoration", true) == 0)
                                    return xPathNav2.Value;
                            } while (xPathNav2.MoveToNextAttribute());
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Takes the first parenthesised run of digits, so "STRING(80)" gives 80; types without
        /// "STRING(" give null.
        /// </summary>
        public static int? GetStrLength(string type)
        {
            int? strLength = null;

            if (type.Contains("STRING("))
            {
                MatchCollection strMatch = Regex.Matches(type, @"\((\d+)\)");
                string s = strMatch[0].Groups[1].Captures[0].Value;
                strLength = int.Parse(s);
            }
            return strLength;
        }
            
        public static bool IsBoolTypes(string type)
        {
            return _boolTypes.Contains(type);
        } 

        public static bool IsIntTypes(string type)
        {
            return _intTypes.Contains(type);
        } 

        public static bool IsRealTypes(string type)
        {
            return _realTypes.Contains(type);
        }

        public static bool IsStringTypes(string type)
        {
            // Cuts at the first "(" so a length suffix does not hide the base name: "WSTRING(40)"
            // checks "WSTRING".
            int pos1 = type.IndexOf('(');
            string s;
            if (pos1 == -1)
            {
                s = type;
            }
            else
            {
                s = type.Substring(0, pos1);
            }

            return _stringTypes.Contains(s);
        }

        public static bool IsPointerTypes(string type)
        {
            return _pointerTypes.Contains(type);
        }

        /// <summary>
        /// The name is upper-cased first so "int" and "INT" both match. The lists are checked in
        /// the order bool, int, real, string, pointer, and no match gives Unknown.
        /// </summary>
        public static TagSourceLibrary.Data.TagType GetConvertedType(string sType)
        {
            sType = sType.ToUpper(); 
            if (IsBoolTypes(sType))
                return TagSourceLibrary.Data.TagType.Bool;
            if (IsIntTypes(sType))
               return TagSourceLibrary.Data.TagType.Int;
            if (IsRealTypes(sType))
               return TagSourceLibrary.Data.TagType.Float;
            if (IsStringTypes(sType))
               return TagSourceLibrary.Data.TagType.String;
            if (IsPointerTypes(sType))
               return TagSourceLibrary.Data.TagType.Pointer;

            return TagSourceLibrary.Data.TagType.Unknown;
        }

        /// <summary>
        /// True when the second child has an attribute named Pointer in any letter case.
        /// </summary>
        private static bool IsPointer(XPathNavigator xPathNav)
        {
            if (xPathNav != null)
            {
                XPathNavigator xPathNav2 = xPathNav.Clone();
                if (xPathNav2.MoveToFirstChild() && xPathNav2.MoveToNext() && xPathNav2.HasAttributes)
                {
                    if (xPathNav2.MoveToFirstAttribute())
                    {
                        do
                        {
                            if (String.Compare(xPathNav2.Name, "Pointer", true) == 0)
                                return true;
                        } while (xPathNav2.MoveToNextAttribute());
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the second child's Decoration attribute equals one fixed value; the name
        /// comparison ignores case, the value comparison does not.
        /// </summary>
        private static bool IsFunctionBlock(XPathNavigator xPathNav)
        {
            if (xPathNav != null)
            {
                XPathNavigator xPathNav2 = xPathNav.Clone();
                if (xPathNav2.MoveToFirstChild() && xPathNav2.MoveToNext() && xPathNav2.HasAttributes)
                {
                    if (xPathNav2.MoveToFirstAttribute())
                    {
                        do
                        {
                            if (String.Compare(xPathNav2.Name, "Decoration", true) == 0 && xPathNav2.Value == "10000000")
                                return true;
                        } while (xPathNav2.MoveToNextAttribute());
                    }
                }
            }
            return false;
        }

        private static bool IsPointer(string type)
        {
            // Any occurrence counts, so "POINTER TO INT" is a pointer, and the match is
            // case-sensitive.
            return type.Contains("POINTER");
        }

        private static bool IsEnum(XPathNavigator xPathNav)
        {
            if (xPathNav != null)
            {
                XPathNavigator xPathNav2 = xPathNav.Clone();
                if (xPathNav2.MoveToFirstChild() && xPathNav2.MoveToNext())
                {
                    // Matches "ENUM" anywhere in the second child's text, case-sensitively.
                    return xPathNav2.Value.Contains("ENUM");
                }
            }
            return false;
        }
    }
}
