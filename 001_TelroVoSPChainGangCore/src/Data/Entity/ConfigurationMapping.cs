/*
 * A typed view of one configuration-list item: the old URL pattern, its replacement and an
 * optional nesting level, read through the names in Fields.ConfigurationListFields. Mappings
 * compare by the length of their old pattern.
 */
using System;
using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.Constants;
using TelroVo.SPChainGang.Core.ExtensionMethods;

namespace TelroVo.SPChainGang.Core.Data.Entity
{
    public class ConfigurationMapping : BaseEntity, IComparable<ConfigurationMapping>
    {
        public ConfigurationMapping(SPListItem item): base(item)
        {
        }

        public string OldUrlPattern
        {
            get { return Item.GetString(Fields.ConfigurationListFields.Target.InternalName); }
        }

        public string NewUrlPattern
        {
            get { return Item.GetString(Fields.ConfigurationListFields.Destination.InternalName); }
        }

        public int? NestingLevel
        {
            // Null when the Level column is empty.
            get { return Item.GetNullableInt(Fields.ConfigurationListFields.Level.InternalName); }
        }

        public int CompareTo(ConfigurationMapping other)
        {
            // Length difference: "/a" against "/abc" gives 2 - 4 = -2, so an ascending sort puts
            // shorter patterns first.
            return this.OldUrlPattern.Length - other.OldUrlPattern.Length;
        }
    }
}
