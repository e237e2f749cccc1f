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
        public static void FillList(List<Info> listInfo, XPathNavigator xPathNav1, ref Stack<string> alreadyVisited)
        {
            if (xPathNav1 != null)
            {
                XPathNodeIterator itrDataAreas = xPathNav1.Select("descendant::DataAreas/DataArea");

                if (itrDataAreas != null)
                {
                    XPathNodeIterator itrSymbols;
                    XPathNodeIterator itrSymbols2;
                    
                    foreach (XPathNavigator xPathNav2 in itrDataAreas)
                    {
                        itrSymbols = xPathNav2.Select("Symbol");
                        if (itrSymbols != null)
                        {
                            foreach (XPathNavigator xPathNav3 in itrSymbols)
                            {
                                if (xPathNav3.HasChildren)
                                {
                                    itrSymbols2 = xPathNav3.SelectChildren("", "");
                                    itrSymbols2.MoveNext();
                                    string name = itrSymbols2.Current.Value;
                                    // The first child is the name. The type is the second child
                                    // when there are fewer than two children, and otherwise the
                                    // third, skipping the child between them.
                                    if (itrSymbols2.Count < 2)
                                        itrSymbols2.MoveNext();
                                    else
                                    {
                                        itrSymbols2.MoveNext();
                                        itrSymbols2.MoveNext();
                                    }
                                    SymbolsTMC.FillList(listInfo, xPathNav3, name, itrSymbols2.Current.Value, false, ref alreadyVisited);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
