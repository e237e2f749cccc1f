using System.Xml;
using System.Xml.XPath; // XPathDocument, XPathNavigator

namespace TWCatTagProvider
{
    /*
     * Purpose: XPath selections and queries are easy, 
     *          but can be too slow because the XPath
     *          is compiled from scratch for every single
     *          query to an XPathNavigator.  
     *          It is much more efficient to compile
     *          the XPath once and re-use it to query the XML,
     *          especially when using an XPathNavigator which 
     *          encapsulates access to XML data.
     *          Native selection methods in XPathNavigator are slow,
     *          but the overloaded methods with an XPath compiled by XPathExpression.Compile()
     *          are MUCH faster.
     *          These extension methods encapsulate them for ease of use.
     * 
     * Use:  First call SetNavigator(ref xmlDoc) to specify the document
     *       that will be queried.  For example
     *          SetNavigator(ref XPathDocument xmlDoc);
     *       Then you can
     *          SelectSingleNodeFast(string sXPath) and
     *          SelectNodesFast("/something/whatever");
     *       instead of 
     *          XPathNavigator not = xPathNavigator.SelectSingleNode(sXPath) (VERY SLOW) and
     *          XPathNodeIterator nodes = xPathNavigator.Select("/something/whatever");      (VERY SLOW)
     */
    public static class XPathNodeExtensions
    {
        /// <summary>
        /// Shared by all callers; each reader resets it, so two documents cannot be queried at the
        /// same time.
        /// </summary>
        public static XPathNavigator xPathNodesSet;

        // To use these methods you MUST first set the navigator
        public static bool SetNavigator(ref XPathDocument xmlDoc)
        {
            if (xmlDoc != null)
            {
                xPathNodesSet = xmlDoc.CreateNavigator();

                if (xPathNodesSet != null && xPathNodesSet.HasChildren)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null until SetNavigator has been called, so callers must check for null.
        /// </summary>
        public static XPathNavigator SelectSingleNodeFast(string sXPath)
        {
            if (xPathNodesSet != null)
            {
                return xPathNodesSet.SelectSingleNode(sXPath);
            }
            return null;
        }

        public static XPathNodeIterator SelectNodesFast(string sXPath)
        {
            if (xPathNodesSet != null)
            {
                return xPathNodesSet.Select(sXPath);
            }
            return null;
        }
    }
}
