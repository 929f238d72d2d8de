using System;
using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.Data.Entity;

namespace TelroVo.SPChainGang.Core.Data.Repository
{
    /// <summary>
    /// Common interface for all entities repository
    /// </summary>
    /// <typeparam name="T">Type of the entity (works with classes inheriting <c>BaseEntity</c>)</typeparam>
    public interface IRepositoryBase<T> : IDisposable where T:BaseEntity
    {
        /// <summary>
        /// Gets the entity by given id
        /// </summary>
        /// <param name="id">The entity id</param>
        /// <returns>Entity or null if doesn't exist</returns>
        T GetById(int id);

        /// <summary>
        /// Updates the specified entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        void Update(T entity);
    }
}
