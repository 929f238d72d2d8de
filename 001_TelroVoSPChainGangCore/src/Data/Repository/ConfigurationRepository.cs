/*
 * Repository over one configuration list, located by web and list id through RepositoryBase;
 * GetConfigurationMapping returns whatever the base class's GetAllItems yields as the mapping
 * entries.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.Configuration;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.Data.Entity;
using TelroVo.SPChainGang.Core.ExtensionMethods;
using TelroVo.SPChainGang.Core.Util;

namespace TelroVo.SPChainGang.Core.Data.Repository
{
    class ConfigurationRepository : RepositoryBase<ConfigurationMapping>,IConfigurationRepository
    {
        public ConfigurationRepository(SPWeb web, Guid listid)
            : base(web, listid)
        {          
        }
        public List<ConfigurationMapping> GetConfigurationMapping()
        {
            return  GetAllItems();
           
        }
    }
}
