/*
 * Base wrapper around an SPListItem for typed entities, giving them the item's ID and Title plus
 * helpers for saving. SystemUpdate saves through a temporary AllowUnsafeUpdates switch that is
 * restored in every case. GetLookupValue turns a display text into a lookup reference by querying
 * the target list of a lookup field.
 */
using System;
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.ExtensionMethods;

namespace TelroVo.SPChainGang.Core.Data.Entity
{
    public class BaseEntity
    {
        public SPListItem Item { get; private set; }

        public BaseEntity(SPListItem item)
        {
            Item = item;
        }

        public int Id{
            get { return Item.ID; }
        }

        public virtual string Title
        {
            get { return Item.Title;  }
            // SetProperty is an extension method; the change reaches the list only after an update
            // call.
            set { Item.SetProperty("Title", value); }
        }
        
        public void SystemUpdate()
        {
            // SPListItem.SystemUpdate saves without changing the Modified and Modified By values.
            MakeUnsafeUpdate(Item.SystemUpdate);
        }

        public SPSecurableObject GetSecurableObject()
        {
            return Item;
        }

        private void MakeUnsafeUpdate(Action update)
        {
            // The current flag is kept so the finally block can restore it even if the update
            // throws, leaving the SPWeb as the caller had it.
            bool unsafeState = Item.Web.AllowUnsafeUpdates;

            try
            {
                Item.Web.AllowUnsafeUpdates = true;
                update();
            }
            finally
            {
                Item.Web.AllowUnsafeUpdates = unsafeState;
            }
        }

        protected SPFieldLookupValue GetLookupValue(string lookupValue, string fieldInternalName)
        {
            //Get Lookup Information
            SPFieldLookup lookupField = (SPFieldLookup)Item.Fields.GetFieldByInternalName(fieldInternalName);
            // Matches items whose shown lookup column (LookupField) equals the given text; for
            // example, "Sales" finds the item whose that column reads "Sales".
            string query = CAML.Where(CAML.Eq(CAML.FieldRef(lookupField.LookupField), CAML.Value(lookupValue)));

            // get the SPList object from the GUID of the lookup list
            SPList lookupList = Item.Web.Lists[new Guid(lookupField.LookupList)];

            SPListItemCollection matches = lookupList.GetItems(new SPQuery
            {
                Query = query
            });
            // When several items share the text, only the first is used; no match returns null.
            if (matches.Count > 0)
            {
                int lookupId = Convert.ToInt32(matches[0][SPBuiltInFieldId.ID]);
                return new SPFieldLookupValue(lookupId, lookupValue);
            }
            return null;
        }
    }
}
