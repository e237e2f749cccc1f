/*
 * Walks the type description XML and flattens one symbol into Info entries made of name, type,
 * class ID and string length. FillList classifies the symbol's node. Pointers, function blocks and
 * enums each collapse to one POINTER entry; arrays are expanded per element or per member; other
 * classes go through FillMemberList; scalars are added with their string length or with any
 * parenthesized suffix removed. Most node helpers locate the type element the same way, as the
 * second child or the third. FillMemberList looks nodes up through XPathNodeExtensions, so
 * SetNavigator must have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace TWCatTagProvider
{
	class SymbolsTMC
	{
		/// <summary>
		/// These lists are matched exactly and case-sensitively; only IsStringTypes strips a
		/// "(...)" suffix before comparing.
		/// </summary>
		private static string[] _boolTypes = new string[] { "BOOL" };
		private static string[] _intTypes = new string[] { 
			"BYTE", "WORD", "DWORD", "SINT", "USINT", "INT", "UINT", "DINT", "UDINT" };
		private static string[] _realTypes = new string[] { "REAL", "LREAL" };
		/// <summary>
		/// Besides STRING and WSTRING, the time, date and 64-bit types are classed as strings here.
		/// </summary>
		private static string[] _stringTypes = new string[] {
			"STRING", "TIME", "DATE", "TIME_OF_DAY", "DT", "DATE_AND_TIME", "LTIME", "WSTRING", "ULINT", "LINT",
			"LWORD", "TOD"};
		private static string[] _pointerTypes = new string[] { "POINTER" };

        /// <summary>
        /// The same alreadyVisited stack is passed by reference into the array and member
        /// expansions for the whole walk of one symbol.
        /// </summary>
        public static void FillList(List<Info> listInfo, XPathNavigator xPathNav, string name, string type, bool isEndMember, ref Stack<string> alreadyVisited) 
		{
			// These checks run in order, and each early return adds exactly one POINTER entry
			// under the symbol's own name, so nothing below is expanded.
			if (IsPointer(xPathNav) || IsPointer(type))
			{
				listInfo.Add(new Info(name, "POINTER", "", null));
				return;
			}

			if (IsFunctionBlock(xPathNav))
			{
				listInfo.Add(new Info(name, "POINTER", "", null));
				return;
			}

			if (IsEnum(xPathNav))
			{
				listInfo.Add(new Info(name, "POINTER", "", null));
				return;
			}

			int? strLength = null;

			if (IsClassOrArray(xPathNav))
			{
				if (IsArray(type))
				{
					// Array parses the array type text; each member it returns carries an element
					// name ending in a bracket, whose numbers are read below as the highest index
					// per dimension.
					Array arrayMember = new Array(type);
					Info[] arrayMembers = arrayMember.GetArray(ref alreadyVisited);
					// For end members each element is listed separately, with names like name_0_1_
					// and browse names like name[0,1]; otherwise the members are appended as
					// returned, with their names joined onto the symbol name.
					if (isEndMember)
					{
						foreach (Info m in arrayMembers)
						{
							int start = m.Name.LastIndexOf('[');
							int end = m.Name.LastIndexOf(']');
							string number = m.Name.Substring(start + 1, end - (start + 1));

							string[] indices = number.Split(',');
							int numOfDimensions = indices.Length;
							int[] maxIndices = new int[numOfDimensions] ;
							for(int i = 0; i < numOfDimensions; i++)
							{
								maxIndices[i] = Convert.ToInt32(indices[i]);
							}

							// A negative highest index in any dimension turns the whole array into
							// one POINTER entry; more than three dimensions add nothing, since no
							// case fills the lists.
							bool isPointerInName = false;
							List<string> arrayNamePostfix = new List<string>();
							List<string> arrayBrowseNames = new List<string>();
							// Depending on dimension count we need to create names and browse names for our Info list

							switch (numOfDimensions)
							{
								case 1:
									if(maxIndices[0] < 0)
										isPointerInName = true;
									// Indices start at the lower bound and include the upper
									// bound, so [1..2] yields 1_ and 2_.
									for(int index = arrayMember.LBounds[0]; index <= maxIndices[0]; index++)
									{
										arrayNamePostfix.Add(index.ToString() + "_");
										arrayBrowseNames.Add(index.ToString());
									}
									break;
								case 2:
									if (maxIndices[0] < 0 || maxIndices[1] < 0)
										isPointerInName = true;
									// Outer indices vary slowest: lower bounds [0,0] and highest
									// indices [1,2] give six entries, from 0_0_ with "0,0" to 1_2_
									// with "1,2".
									for (int indexOuter = arrayMember.LBounds[0]; indexOuter <= maxIndices[0]; indexOuter++)
									{
										for (int indexInner = arrayMember.LBounds[1]; indexInner <= maxIndices[1]; indexInner++)
										{
											arrayNamePostfix.Add(indexOuter + "_" + indexInner + "_");
											arrayBrowseNames.Add(indexOuter + "," + indexInner);
										}
									}
									break;
								case 3:
									if (maxIndices[0] < 0 || maxIndices[1] < 0 || maxIndices[2] < 0)
										isPointerInName = true;
									for (int indexLevel1 = arrayMember.LBounds[0]; indexLevel1 <= maxIndices[0]; indexLevel1++)
									{
										for (int indexLevel2 = arrayMember.LBounds[1]; indexLevel2 <= maxIndices[1]; indexLevel2++)
										{
											for (int indexLevel3 = arrayMember.LBounds[2]; indexLevel3 <= maxIndices[2]; indexLevel3++)
											{
												arrayNamePostfix.Add(indexLevel1 + "_" + indexLevel2 + "_" + indexLevel3 + "_");
												arrayBrowseNames.Add(indexLevel1 + "," + indexLevel2 + "," + indexLevel3);
											}
										}
									}
									break;
							}

							if (isPointerInName)
							{
								listInfo.Add(new Info(name, "POINTER", "", null));
							}
							else
							{
								// After name and browse names created put Info objects on list 
								for (int i = 0; i < arrayNamePostfix.Count; i++)
								{
									string namePostfix = arrayNamePostfix[i];
									string browseName = arrayBrowseNames[i];
									// The length comes from the array's own type text, e.g. "ARRAY
									// [0..3] OF STRING(80)" gives 80; non-string types give null.
									strLength = GetStrLength(type);
									listInfo.Add(new Info(name + "_" + namePostfix, m.Type, "", name + "[" + browseName + "]", strLength));
								}
							}
						}
					}
					else
					{
						foreach (Info m in arrayMembers)
						{
							string t = m.Type;
							// A sized string member is recorded as plain STRING and keeps the
							// member's own string length.
							if (m.Type.Contains("STRING("))
							{
								strLength = GetStrLength(type);
								t = "STRING";
							}
							listInfo.Add(new Info(name + m.Name, t, m.ClassId, m.StrLength));
						}
					}
				}
				else
				{
					// A class whose type is a sized string is expanded under plain STRING, with
					// the length taken from the type text.
					if (type.Contains("STRING("))
					{
						strLength = GetStrLength(type);
						type = "STRING";
					}
					FillMemberList(listInfo, name, type, GetClassID(xPathNav), strLength, ref alreadyVisited);
				}
			}
			else if (type.Contains("STRING("))
			{
				strLength = GetStrLength(type);
				listInfo.Add(new Info(name, "STRING", "", strLength));
			}
			else
			{
				// A parenthesized suffix is cut, so "X(5)" is added as "X"; this needs '(' after
				// the first character and a ')' somewhere.
				int i = type.IndexOf('(');
				int j = type.IndexOf(')');
				if (i > 0 && j > 0)
				{
					type = type.Substring(0, i);
				}
				listInfo.Add(new Info(name, type, "", strLength));
			}
		}

		public static void FillMemberList(List<Info> listInfo, string name, string type, string classID, int? strLength, ref Stack<string> alreadyVisited)
		{
			// Non-end structures are expanded one level into "name.member" entries. An end
			// structure stays a single entry, whose type comes from its node when that node has
			// EnumInfo children and otherwise is the given type.
			MemberTMC memberTMC = new MemberTMC(classID);
			if (!memberTMC.IsEndStructure())
			{
				Info[] memberInfo = memberTMC.GetMembers(false, ref alreadyVisited);
				foreach (Info m in memberInfo)
				{
					listInfo.Add(new Info(name + "." + m.Name, m.Type, m.ClassId, m.StrLength));
				}
			}
			else
			{
				// This lookup uses the navigator stored by SetNavigator; without it memberNav is
				// null and the given type is kept.
				XPathNavigator memberNav = XPathNodeExtensions.SelectSingleNodeFast(memberTMC.GetPath());
				if (memberNav != null && memberNav.Select("EnumInfo").Count > 0)
				{
					// From the first child the navigator moves two siblings forward, so the third
					// child's value becomes the entry type.
					memberNav.MoveToFirstChild();
					memberNav.MoveToNext();
					memberNav.MoveToNext();
					listInfo.Add(new Info(name, memberNav.Value, classID, strLength));
				}
				else
				{
					listInfo.Add(new Info(name, type, classID, strLength));
				}
			}
		}

		/// <summary>
		/// Returns false for a null or childless node and when the first child's value contains
		/// MAIN. It is also false when the type element has no attributes or names a bool, integer,
		/// real or pointer type, a sized string outside an array, a pointer node or any
		/// parenthesized type; anything else counts as class or array.
		/// </summary>
		public static bool IsClassOrArray(XPathNavigator xPathNav)
		{
			if (xPathNav != null && xPathNav.HasChildren)
			{
				XPathNodeIterator it = xPathNav.SelectChildren("", "");
				if (it.MoveNext())
				{
					if (!it.Current.Value.Contains("MAIN"))
					{
						// Moves to the type element, which is the second child, or the third when
						// this node is not a SubItem and the selection holds more than two
						// children.
						it.MoveNext();
						if (xPathNav.Name != "SubItem" && it.Count > 2)
						{
							it.MoveNext();
						}
						if (it.Current.HasAttributes)
						{
							if (IsBoolTypes(it.Current.Value) || IsIntTypes(it.Current.Value) 
                                || IsRealTypes(it.Current.Value) || IsPointerTypes(it.Current.Value))
							{
								return false;
							}
							else if (it.Current.Value.Contains("STRING("))
							{
								if (it.Current.Value.Contains("ARRAY ["))
								{
									return true;
								}
								return false;
							}
							else if(IsPointer(xPathNav) || it.Current.Value.IndexOf('(') > 0 && it.Current.Value.IndexOf(')') > 0)
							{
								return false;
							}
							else
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		public static bool IsArray(string type)
		{
			return type.Contains("ARRAY [");
		}

		public static string GetClassID(XPathNavigator xPathNav)
		{
			// Returns the type element's GUID attribute, matched by name without regard to case,
			// or "" for sized strings, for missing attributes and for nodes without children.
			if (xPathNav != null && xPathNav.HasChildren)
			{
				XPathNodeIterator it = xPathNav.SelectChildren("", "");
				if (it.MoveNext())
				{
					if (it.MoveNext())
					{
						if (xPathNav.Name != "SubItem" && it.Count > 2)
						{
							it.MoveNext();
						}
						if (it.Current.HasAttributes)
						{
							if (!it.Current.Value.Contains("STRING("))
							{
								if (it.Current.MoveToFirstAttribute())
								{
									do
									{
										if (String.Compare(it.Current.Name, "GUID", true) == 0)
										{
											return it.Current.Value;
										}
									}
									while (it.Current.MoveToNextAttribute());
								}
							}
						}
					}
				}
			}
			return "";
		}

		public static int? GetStrLength(String type)
		{
			int? strLength = null;
			if (type.Contains("STRING("))
			{
				MatchCollection mc = Regex.Matches(type, @"\((\d+)\)");
				// The first "(digits)" group is taken, so "STRING(80)" gives 80; a type containing
				// "STRING(" but no such group makes mc[0] throw.
				string number = mc[0].Groups[1].Captures[0].Value;
				strLength = int.Parse(number);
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
			// Only the part before the first '(' is compared, so "STRING(80)" and "WSTRING(20)"
			// both count as strings.
			int indexOfBracket = type.IndexOf('(');
			string typeToTest;
			if (indexOfBracket == -1)
				typeToTest = type;
			else
				typeToTest = type.Substring(0,indexOfBracket);
			return _stringTypes.Contains(typeToTest);
		}
        
		public static bool IsPointerTypes(string type)
		{
			return _pointerTypes.Contains(type);
		}

		private static bool IsPointer(XPathNavigator xPathNav)
		{
			// True when the type element carries an attribute named Pointer in any letter case,
			// whatever its value.
			if (xPathNav != null && xPathNav.HasChildren)
			{
				XPathNodeIterator it = xPathNav.SelectChildren("", "");
				if (it.MoveNext())
				{
					if (it.MoveNext())
					{
						if (xPathNav.Name != "SubItem" && it.Count > 2)
						{
							it.MoveNext();
						}
						if (it.Current.HasAttributes)
						{
							if (it.Current.MoveToFirstAttribute())
							{
								do
								{
									if (String.Compare(it.Current.Name, "Pointer", true) == 0)
									{
										return true;
									}
								}
								while (it.Current.MoveToNextAttribute());
							}
						}
					}
				}
			}
			return false;
		}

		private static bool IsFunctionBlock(XPathNavigator xPathNav)
		{
			if (xPathNav != null && xPathNav.HasChildren)
			{
				XPathNodeIterator it = xPathNav.SelectChildren("", "");
				if (it.MoveNext())
				{
					if (it.MoveNext())
					{
						if (xPathNav.Name != "SubItem" && it.Count > 2)
						{
							it.MoveNext();
						}
						if (it.Current.HasAttributes)
						{
							if (it.Current.MoveToFirstAttribute())
							{
								do
								{
									// Matches only when the GUID attribute holds exactly this
									// value; the attribute name is compared without regard to
									// case, the value is not.
									if (String.Compare(it.Current.Name, "GUID", true) == 0 && it.Current.Value == "10000000")
									{
										return true;
									}
								}
								while (it.Current.MoveToNextAttribute());
							}
						}
					}
				}
			}
			return false;
		}

		private static bool IsPointer(string type)
		{
			// This is a substring match, so any type text containing POINTER anywhere counts.
			return type.Contains("POINTER");
		}

		private static bool IsEnum(XPathNavigator xPathNav)
		{
			if (xPathNav != null)
			{
				// Only a clone is moved, so the caller's navigator stays in place; the value of
				// the second child is checked for ENUM.
				XPathNavigator nav = xPathNav.Clone();
				if (nav.MoveToFirstChild())
				{
					if (nav.MoveToNext())
					{
						return nav.Value.Contains("ENUM");
					}
				}
			}
			return false;
		}
    }        
}
