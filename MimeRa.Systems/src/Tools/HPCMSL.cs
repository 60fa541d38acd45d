/*
 * Plain data classes that nest a list of HPCMSLList, each holding a list of CmslItems; every
 * CmslItems carries a version string, a URL and a flag marking it as latest, and the
 * three-argument constructor fills all three at once.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace MimeRa.Systems.Tools
{
    public class HPCMSL
    {
        public List<HPCMSLList> HPCMSLListItems { get; set; }
    }
    public class HPCMSLList
    {
        public List<CmslItems> cmslItems { get; set;}
    }

    public class CmslItems
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public bool IsLatest { get; set; }

        public CmslItems()
        {
        }
        public CmslItems(string sVersion, string sUrl, bool bIsLatest)
        {
            Version = sVersion;
            Url = sUrl;
            IsLatest=bIsLatest;
        }
    }
}
