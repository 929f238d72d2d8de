/*
 * Maps repository interface types to implementation types in a static table filled once by the
 * static constructor. Each Get call makes a new instance through FastObjectFactory, passing a site
 * URL or an SPWeb.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.Data.Repository;
using TelroVo.SPChainGang.Core.Util;

namespace TelroVo.SPChainGang.Core.Data
{
    public static class RepositoryLocator
    {
        /// <summary>
        /// Despite the name, this holds implementation types, not instances.
        /// </summary>
        private static readonly Dictionary<Type, Type> cachedInstances;

        static RepositoryLocator()
        {
            cachedInstances = new Dictionary<Type, Type>();

            Register<IConfigurationRepository, ConfigurationRepository>();
            Register<IReportsRepository<string, Entity.ReportFileRecord>, CSVReportsRepository>();
		}
			
		/// <summary>
		/// A repeated key keeps its first registration and ignores later ones.
		/// </summary>
		private static void Register<T, TKRepository>() where TKRepository : T
		{
			var key = typeof(T);
			if (!cachedInstances.ContainsKey(key))
			{
				cachedInstances.Add(key, typeof(TKRepository));
			}
		}
			

        /// <summary>
        /// Returns a fresh repository on every call and throws ArgumentOutOfRangeException for an
        /// interface that was never registered.
        /// </summary>
        public static T Get<T>(string siteUrl)
        {
            Type value;
            var key = typeof(T);

            if (cachedInstances.TryGetValue(key, out value))
            {
                return (T)FastObjectFactory.CreateObject(value, siteUrl);
            }

            throw new ArgumentOutOfRangeException(key.Name, string.Format("Repository '{0}' not found", key.Name));
        }


        public static T Get<T>(SPWeb web)
        {
            Type value;
            var key = typeof(T);

            if (cachedInstances.TryGetValue(key, out value))
            {
                return (T)FastObjectFactory.CreateObject(value, web);
            }

            throw new ArgumentOutOfRangeException(key.Name, string.Format("Repository '{0}' not found", key.Name));
        }
	}
}
