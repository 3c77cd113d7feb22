/*
 * A WebClient whose requests each get a Timeout of 10000 ms, set on the request the base class
 * creates before the request is returned.
 */
using System;
using System.Net;

namespace lib.rssp.exsig
{
    #region Verify & Download Resource Class
    class MyWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 10000;
            return w; 
        }
    }
    #endregion
}
