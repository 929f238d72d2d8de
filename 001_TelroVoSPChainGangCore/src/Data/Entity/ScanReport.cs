/*
 * A read-only view of a report list item, exposing its title as the report name and its UniqueId
 * as the folder id.
 */
using System;
using Microsoft.SharePoint;

namespace TelroVo.SPChainGang.Core.Data.Entity
{
    public class ScanReport : BaseEntity
    {
        public ScanReport(SPListItem item) : base(item)
        {
        }

        public string Name
        {
            get { return Item.Title; }
        }

        public Guid FolderId
        {
            get { return Item.UniqueId; }
        }
    }
}
