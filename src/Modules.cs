/*
 * Collects the top-level symbols of a module into listInfo. It reads each Symbol's name and type
 * from its child elements and passes them to SymbolsTMC.FillList with isEndMember false, sharing
 * one alreadyVisited stack across all symbols.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace TWCatTagProvider
{
    /// <summary>
    /// Walks every Symbol of every DataArea under the given node and sends each one to the symbol
    /// list builder as a top-level entry.
    /// </summary>
    class Modules
    {
        public static void FillList(List<Info> listInfo, XPathNavigator module, ref Stack<string> alreadyVisited)
        {
            if (module != null)
            {
                // descendant:: finds DataArea elements at any depth below the module, not just
                // direct children.
                XPathNodeIterator itrDataAreas = module.Select("descendant::DataAreas/DataArea");

                if (itrDataAreas != null)
                {
                    XPathNodeIterator itrSymbols;
                    XPathNodeIterator itrSymbolChildren;
                    
                    foreach (XPathNavigator dataArea in itrDataAreas)
                    {
                        itrSymbols = dataArea.Select("Symbol");
                        if (itrSymbols != null)
                        {
                            foreach (XPathNavigator symbol in itrSymbols)
                            {
                                if (symbol.HasChildren)
                                {
                                    // Selects all child elements of the symbol in document order;
                                    // the first one's value is the name.
                                    itrSymbolChildren = symbol.SelectChildren("", "");
                                    itrSymbolChildren.MoveNext();
                                    string name = itrSymbolChildren.Current.Value;
                                    // With two or more children the second child is skipped and
                                    // the type is read from the third; with fewer, the iterator
                                    // only advances once.
                                    if (itrSymbolChildren.Count < 2)
                                        itrSymbolChildren.MoveNext();
                                    else
                                    {
                                        itrSymbolChildren.MoveNext();
                                        itrSymbolChildren.MoveNext();
                                    }
                                    SymbolsTMC.FillList(listInfo, symbol, name, itrSymbolChildren.Current.Value, false, ref alreadyVisited);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
