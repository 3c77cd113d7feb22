/*
 * A BouncyCastle certificate-store selector that matches every object, so GetMatches with it
 * returns everything in a store; Clone returns null.
 */
using System;
using Org.BouncyCastle.X509.Store;

namespace lib.rssp.exsig
{
    #region All certificate selector
    public class AllSelector : IX509Selector, ICloneable
    {
        public object Clone()
        {
            return null;
        }

        public bool Match(object obj)
        {
            return true;
        }
    }
    #endregion
}
