/*
 * Finds a SharePoint list lazily, either on a web the caller supplies or on a site and web it
 * opens itself from a URL. The list is looked up by name when one is given and by id otherwise,
 * and it is cached after the first read.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace TelroVo.SPChainGang.Core.Data
{
    internal class ListResolver : IDisposable
    {
        private readonly string siteUrl;
        private readonly string listName;
        private readonly Guid listId;
        /// <summary>
        /// Set only by the URL constructor, because only then does this object open the SPSite and
        /// SPWeb itself; a web that is passed in stays owned by the caller.
        /// </summary>
        private readonly bool needDispose;

        private SPList list;

        private SPSite site;
        private SPWeb web;

        private ListResolver(SPWeb web)
        {
            this.web = web;
        }

        public ListResolver(string siteUrl, string listName)
        {
            this.siteUrl = siteUrl;
            this.listName = listName;
            needDispose = true;
        }

        public ListResolver(SPWeb web, string listName) : this(web)
        {
            this.listName = listName;
        }

        public ListResolver(SPWeb web, Guid listId) : this(web)
        {
            this.listId = listId;
        }

        /// <summary>
        /// The site and web are opened on first access when none was supplied, so constructing the
        /// resolver does no SharePoint work.
        /// </summary>
        public SPList List
        {
            get
            {
                if (list != null)
                {
                    return list;
                }

                if (web == null)
                {
                    site = new SPSite(siteUrl);
                    web = site.OpenWeb();
                }

                // An empty or null listName makes the lookup use listId, so the web-and-Guid
                // constructor reaches the id branch.
                list = string.IsNullOrEmpty(listName) ? web.Lists[listId] : web.Lists[listName];

                return list;
            }

        }

        #region IDisposable Members

        /// <summary>
        /// Does nothing for resolvers built around a caller's web, so disposing a repository never
        /// closes that web.
        /// </summary>
        public void Dispose()
        {
            if (!needDispose)
            {
                return;
            }
            if (web != null)
            {
                web.Dispose();
            }

            if (site != null)
            {
                site.Dispose();
            }
        }

        #endregion
    }
}
