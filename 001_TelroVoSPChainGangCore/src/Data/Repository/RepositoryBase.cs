/*
 * Base for entity repositories over one SharePoint list, found lazily through a ListResolver.
 * Items become entities through Map, and entities go back to items through PopulateItem;
 * subclasses may override both. Disposing the repository disposes the resolver, which closes the
 * site and web only when it opened them from a URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.Data.Entity;
using TelroVo.SPChainGang.Core.ExtensionMethods;
using TelroVo.SPChainGang.Core.Util;

namespace TelroVo.SPChainGang.Core.Data.Repository
{
    internal abstract class RepositoryBase<T> : IDisposable where T: BaseEntity
    {
        protected readonly ListResolver listResolver;

        protected RepositoryBase(string siteUrl, string listName)
        {
            listResolver = new ListResolver(siteUrl, listName);
        }

        protected RepositoryBase(SPWeb web, string listName)
        {
            listResolver = new ListResolver(web, listName);
        }

        protected RepositoryBase(SPWeb web, Guid listid)
        {
            listResolver = new ListResolver(web, listid);
        }

        /// <summary>
        /// Builds the entity from the list item through FastObjectFactory, using the concrete type
        /// T.
        /// </summary>
        protected virtual T Map(SPListItem item)
        {
            return (T)FastObjectFactory.CreateObject(typeof(T), item);
        }

        /// <summary>
        /// Returns the item the entity already wraps, so Update saves whatever field changes were
        /// made on that item.
        /// </summary>
        protected virtual SPListItem PopulateItem(T entity)
        {
            return entity.Item;
        }

        public SPListItem GetItemById(int id)
        {
            return listResolver.List.GetItemById(id);
        }

        public T GetById(int id)
        {
            return Map(GetItemById(id));
        }

        public void Update(T entity)
        {
            var item = PopulateItem(entity);
            item.Update();
        }

        public void Dispose()
        {
            if (listResolver != null)
            {
                listResolver.Dispose();
            }
        }

        /// <summary>
        /// Runs a CAML query on the list and returns an empty list when there are no results,
        /// otherwise one mapped entity per item.
        /// </summary>
        protected virtual List<T> GetItemsWithQuery(string queryText)
        {
            var items = new List<T>();
            var query = new SPQuery { Query = queryText};
            var spItems = listResolver.List.GetItems(query);
            if (spItems.IsNullOrEmpty()) return items;

            items = new List<T>(spItems.Count);

            items.AddRange(spItems.Cast<SPListItem>().ToList().Select(d => Map(d)).ToList());

            return items;
        }

        /// <summary>
        /// Enumerates the list's whole Items collection, so every item in the list is read and
        /// mapped.
        /// </summary>
        protected List<T> GetAllItems()
        {
            return listResolver.List.Items.Cast<SPListItem>().Select(item => Map(item)).ToList();
        }
    }
}
