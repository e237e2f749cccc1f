/*
 * Reads a project info file and turns each of its symbols into a tag, with the same conversion and
 * structure rules as the module class reader. Each Symbol element takes its name from its first
 * child and its type from its second; it is flattened into Info entries, and each entry is
 * converted. Structure tags get their members through Member using the entry's class ID. They are
 * cached by structure name in the caller's dictionary, which is cleared first.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using TagSourceLibrary;
using TagSourceLibrary.Data;

namespace TWCatTagProvider
{
	class TPYManager
	{
		private static int MAX_MEMBER = 512;
		private Dictionary<string, Structure> _structures;
		private string _sourceName;
		private string fullPathTpy;

		public TPYManager(Dictionary<string, Structure> structures, string fullPathTpy, string deviceName)
		{
			_structures = structures;
			this.fullPathTpy = fullPathTpy;
			_sourceName = deviceName;
		}

		public Tag[] ReadTags()
		{
			XPathDocument xmlDoc = new XPathDocument(fullPathTpy);
			if (xmlDoc != null)
			{
				XPathNavigator xpathNav = xmlDoc.CreateNavigator();
				if (xpathNav != null)
				{
					// Must run before FillList, so member lookups through XPathNodeExtensions see
					// this document.
					XPathNodeExtensions.SetNavigator(ref xmlDoc);

					List<Info> listInfo = new List<Info>();
                    foreach (XPathNavigator node in xpathNav.Select("descendant::Symbols/Symbol"))
                    {
                        // Symbols without child elements are skipped, and the clone leaves node
                        // itself unmoved for FillList.
                        if (node.HasChildren)
                        {
                            XPathNavigator n = node.Clone();
                            n.MoveToFirstChild();
                            string name = n.Value;
                            n.MoveToNext();

                            // Each symbol gets a fresh visited stack, so types seen under one
                            // symbol do not affect the next.
                            Stack<string> alreadyVisited = new Stack<string>();
                            Symbols.FillList(listInfo, node, name, n.Value, false, ref alreadyVisited);
                        }
					}

					// The caller's dictionary is emptied so that it holds only structures from
					// this read.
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
								Member m = new Member(info.Type);
								// Member is built from the type text, then pointed at the entry's
								// class ID before its members are fetched to describe the
								// structure.
								m.UseClassID(info.ClassId);

								Stack<string> alreadyVisited = new Stack<string>();
								Info[] members = m.GetMembers(true, ref alreadyVisited);
								bool pointerExist = false;
								foreach (Info i in members)
								{
									if (i.Type == "POINTER")
									{
										pointerExist = true;
										break;
									}
								}

								// Same fallback as for module files: a POINTER member, too many
								// members or none turn the tag into MCloadURL.
								if (members.Length > MAX_MEMBER || pointerExist || members.Length == 0)
								{
									tag.Type = TagType.MCloadURL;
								}
								else
								{
									Structure s = new Structure();
									// A Structure already built for this StructureName is reused,
									// and only its support check is repeated.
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
										foreach (Info i in members)
										{
											s.Add(i.Name, new TagSourceLibrary.Data.Member(i.Name, i.Name, i.ConvertedType(), i.MemberCommURL));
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
							// Errors on one entry are traced and skip only that entry.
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
