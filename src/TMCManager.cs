/*
 * Reads a module class file and turns its symbols into tags. ReadTags collects Info entries from
 * every Modules or Module node and converts each one with SymbolToTagConverter. For structure tags
 * it builds or reuses a Structure in the dictionary passed in by the caller, which it clears
 * first. Structures that cannot be described fall back to MCloadURL.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using TagSourceLibrary;
using TagSourceLibrary.Data;

namespace TWCatTagProvider
{
	class TMCManager
	{
		/// <summary>
		/// Structures with more members than this are not described member by member.
		/// </summary>
		private static int MAX_MEMBER = 512;
		private Dictionary<string, Structure> _structures;
		private string _sourceName;
		private string fullPathTmc;

		public TMCManager(Dictionary<string, Structure> structures, string fullPathTmc, string deviceName)
		{
			_structures = structures;
			this.fullPathTmc = fullPathTmc;
			_sourceName = deviceName;
		}

		public Tag[] ReadTags()
		{
			XPathDocument xmlDoc = new XPathDocument(fullPathTmc);
			if (xmlDoc != null)
			{
				XPathNavigator xpathNav = xmlDoc.CreateNavigator();
				if (xpathNav != null && xpathNav.HasChildren && xpathNav.MoveToFirstChild())
				{
					// Registers this document for XPathNodeExtensions lookups, such as the one in
					// FillMemberList; it must run before the symbols are collected.
					XPathNodeExtensions.SetNavigator(ref xmlDoc);

					List<Info> listInfo = new List<Info>();
					// The root element name picks the query: a TcModuleClass root selects Modules
					// descendants, and any other root selects Module descendants.
					foreach (XPathNavigator node in xpathNav.Select(xpathNav.Name == "TcModuleClass" ? "descendant::Modules" : "descendant::Module"))
					{
						Stack<string> alreadyVisited = new Stack<string>();
						 Modules.FillList(listInfo, node, ref alreadyVisited);
					}

					_structures.Clear();
					List<Tag> t = new List<Tag>();
					foreach (Info info in listInfo)
					{
						try
						{
							Tag tag = SymbolToTagConverter.Convert(_sourceName, info.Name, info.Type, info.StrLength);
							if (tag.Type == TagType.MStructure)
							{

								// NOTE: This next part is done because we don't support structure in structure, so you look here what is a type in the structure
								MemberTMC memberInfo = new MemberTMC(info.ClassId);
								Stack<string> alreadyVisited = new Stack<string>();
								Info[] members = memberInfo.GetMembers(true, ref alreadyVisited);
								bool pointerExist = false;
								foreach (Info i in members)
								{
									if (i.Type == "POINTER")
									{
										pointerExist = true;
										break;
									}
								}

								// A POINTER member, more than MAX_MEMBER members or no members at
								// all make the tag an MCloadURL tag instead of a structure.
								if (members.Length > MAX_MEMBER || pointerExist || members.Length == 0)
								{
									tag.Type = TagType.MCloadURL;
								}
								else
								{
									Structure s = new Structure();
									// Structures are cached by StructureName, so later tags of the
									// same type reuse the first build and only repeat the support
									// check.
									if (_structures.ContainsKey(tag.StructureName))
									{
										s = _structures[tag.StructureName];
										if (!IsStructureSupported(s))
										{
											tag.Type = TagType.MCloadURL;
										}
										t.Add(tag);
										continue;
									}
									else
									{
										foreach (Info m in members)
										{
											s.Add(m.Name, new TagSourceLibrary.Data.Member(m.Name, m.Name, m.ConvertedType(), m.MemberCommURL));
										}
										_structures.Add(tag.StructureName, s);
										if (!IsStructureSupported(s))
										{
											tag.Type = TagType.MCloadURL;
										}
									}

								}
							}
							t.Add(tag);
						}
						catch (Exception e)
						{
							// A failing entry is traced and dropped, and the remaining entries are
							// still converted.
							Tracer.Exception("Twcat::GetTags", e);
						}
					}
					return t.ToArray();
				}
			}
			return new List<Tag>().ToArray();
		}

		private bool IsStructureSupported(Structure structure)
		{
			return structure.Members.Length > 0;
		}
	}
}
