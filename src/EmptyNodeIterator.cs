/*
 * Provides an XPath node iterator that yields nothing: MoveNext is false at once, Count and
 * CurrentPosition are zero and Current is null, so callers can loop over it like any other result
 * without a null check.
 */
using System;
using System.Collections;
using System.Xml.XPath;

namespace TWCatTagProvider
{
    class EmptyNodeIterator : XPathNodeIterator
    {
        public override XPathNodeIterator Clone()
        {
            return new EmptyNodeIterator();
        }

        public override bool MoveNext()
        {
            return false;
        }

        public override IEnumerator GetEnumerator()
        {
            return new EmptyNodeListEnumerator();
        }

        public override int Count
        {
            get { return 0; }
        }

        public override XPathNavigator Current
        {
            get { return null; }
        }

        public override int CurrentPosition
        {
            get { return 0; }
        }

        #region Nested Class

        public class EmptyNodeListEnumerator : IEnumerator
        {
            #region IEnumerator Members

            public bool MoveNext()
            {
                return false;
            }

            public void Reset()
            {
            }

            public object Current
            {
                // There is never an element to read, so asking for one throws, as IEnumerator
                // requires before a successful MoveNext.
                get { throw new InvalidOperationException(); }
            }

            #endregion
        }
      
        #endregion
    }
}
