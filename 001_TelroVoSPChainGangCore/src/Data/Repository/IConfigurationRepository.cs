/*
 * Configuration repository contract: the common repository operations plus one query returning the
 * mappings.
 */
using System.Collections.Generic;
using TelroVo.SPChainGang.Core.Data.Entity;

namespace TelroVo.SPChainGang.Core.Data.Repository
{
    public interface IConfigurationRepository : IRepositoryBase<ConfigurationMapping>
    {

        List<ConfigurationMapping> GetConfigurationMapping();
    }
}
