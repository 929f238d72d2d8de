using System;
using Microsoft.SharePoint;

namespace TelroVo.SPChainGang.Core.ExtensionMethods
{
    /// <summary>
    /// Extensions for SPListItem
    /// </summary>
    public static class ListItemExtensions
    {
        private static SPField GetField(this SPListItem item, string fieldInternalName)
        {
            // GetFieldByInternalName throws ArgumentException when the field is missing, so every
            // helper built on this throws as well unless it catches that exception.
            return item.Fields.GetFieldByInternalName(fieldInternalName);
        }

        /// <summary>
        /// Gets the value of the field as object.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="fieldInternalName">Name of the field internal.</param>
        /// <returns>Value of the field as object.</returns>
        public static object GetFieldValue(this SPListItem item, string fieldInternalName)
        {
            // Indexing by the field Id rather than by name reads the right column even when
            // display names repeat or differ from internal names.
            return item[item.Fields.GetFieldByInternalName(fieldInternalName).Id];
        }

        /// <summary>
        /// Gets the value of the field as string.
        /// </summary>
        /// <param name="item">The item to querry.</param>
        /// <param name="fieldInternalName">Name of the field.</param>
        /// <returns>Value of the field.</returns>
        public static string GetString(this SPListItem item, string fieldInternalName)
        {
            var result = item.GetFieldValue(fieldInternalName);
            // A null field value becomes an empty string, so callers can test for missing values
            // with IsNullOrEmpty.
            return result != null ? result.ToString() : string.Empty;
        }

        /// <summary>
        /// Gets the value of the field as boolean.
        /// </summary>
        /// <param name="item">The item to querry.</param>
        /// <param name="fieldInternalName">Name of the field.</param>
        /// <returns>Value of the field.</returns>
        public static bool GetBoolean(this SPListItem item, string fieldInternalName)
        {
            bool result;
            // A value that is not exactly "True" or "False" (case ignored), including an empty
            // value, gives false.
            return bool.TryParse(item.GetString(fieldInternalName), out result) ? result : false;
        }

        /// <summary>
        /// Gets the value of the field as boolean but with the default value if falied to convert.
        /// </summary>
        /// <param name="item">The item to querry.</param>
        /// <param name="fieldInternalName">Name of the field.</param>
        /// <param name="defaultValue">Value would be returned if is not possible to convert fire's value to boolean.</param>
        /// <returns>Value of the field.</returns>
        public static bool GetBoolean(this SPListItem item, string fieldInternalName, bool defaultValue)
        {
            bool result;
            return bool.TryParse(item.GetString(fieldInternalName), out result) ? result : defaultValue;
        }

        /// <summary>
        /// Gets the value of the field as SPFieldUserValue.
        /// </summary>
        /// <param name="item">The item to querry.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>Value of the field.</returns>
        public static SPFieldUserValue GetUserLookupValue(this SPListItem item, string fieldName)
        {
            var value = item.GetString(fieldName);
            var spField = (SPFieldUser)item.GetField(fieldName);
            // The cast throws InvalidCastException when the field is not a user field, so this
            // null check only catches a null field reference.
            if (spField == null || String.IsNullOrEmpty(value))
                return null;
            return (SPFieldUserValue)spField.GetFieldValue(value);
        }

        /// <summary>
        /// Gets the value of the field as SPFieldLookupValue.
        /// </summary>
        /// <param name="item">The item to querry.</param>
        /// <param name="fieldInternalName">Name of the field.</param>
        /// <returns>Value of the field.</returns>
        public static SPFieldLookupValue GetLookupValue(this SPListItem item, string fieldInternalName)
        {
            var value = string.Empty;
            try
            {
                // Only ArgumentException from a missing field is caught here; a missing field is
                // treated the same as an empty value.
                value = item.GetString(fieldInternalName);
            }
            catch (ArgumentException) { } // Field doesn't exist
            // The raw value uses the "id;#text" lookup format that SPFieldLookupValue parses.
            return string.IsNullOrEmpty(value) ? null : new SPFieldLookupValue(value);
        }

        /// <summary>
        /// Gets the string value of the field as SPFieldLookupValue.Value.
        /// </summary>
        /// <param name="item">The item to querry.</param>
        /// <param name="fieldInternalName">Name of the field.</param>
        /// <returns>SPFieldLookupValue.Value.</returns>
        public static string GetLookupValueString(this SPListItem item, string fieldInternalName)
        {
            var lookupValue = item.GetLookupValue(fieldInternalName);
            return lookupValue == null ? string.Empty : lookupValue.LookupValue;
        }

        /// <summary>
        /// Safely sets item field if item contains it
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fieldName"></param>
        /// <param name="value"></param>
        public static void SetProperty(this SPListItem item, string fieldName, object value)
        {
            // Writes nothing when the field is missing, and nothing tells the caller the value was
            // dropped.
            if (item.Fields.ContainsField(fieldName))
                item[fieldName] = value;
        }

        /// <summary>
        /// Gets the value of the field as SPUser.
        /// </summary>
        /// <param name="item">The item to querry.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>Value of the field.</returns>
        public static SPUser GetUserValue(this SPListItem item, string fieldName)
        {
            var value = item.GetString(fieldName);
            if (String.IsNullOrEmpty(value))
                return null;
            // The user is resolved against item.Web, so the lookup id must belong to that web's
            // user information list.
            return new SPFieldUserValue(item.Web, value).User;
        }

        /// <summary>
        /// Gets item's nullable DateTime value
        /// </summary>
        /// <param name="item">Source item</param>
        /// <param name="fieldName">Item field name</param>
        /// <returns></returns>
        public static DateTime? GetNullableDateTime(this SPListItem item, string fieldName)
        {
            var value = item.GetFieldValue(fieldName);
            // Convert.ToDateTime throws FormatException when the stored value is not a date.
            return value == null ? (DateTime?)null : Convert.ToDateTime(value);
        }

        /// <summary>
        /// Gets item's nullable Int32 value
        /// </summary>
        /// <param name="item">Source item</param>
        /// <param name="fieldName">Item field name</param>
        /// <returns></returns>
        public static int? GetNullableInt(this SPListItem item, string fieldName)
        {
            // On a null value, casting null to int? gives null; otherwise Convert.ToInt32 rounds
            // doubles, so 2.5 becomes 2 and 3.5 becomes 4.
            return item[fieldName] == null ? (int?)item[fieldName] : Convert.ToInt32(item[fieldName]);
        }

        /// <summary>
        /// Gets item's nullable float value
        /// </summary>
        /// <param name="item">Source item</param>
        /// <param name="fieldName">Item field name</param>
        /// <returns></returns>
        public static float? GetNullableFloat(this SPListItem item, string fieldName)
        {
            // float.Parse uses the current culture, so "1.5" fails to parse on a culture that uses
            // a comma as the decimal separator.
            return item[fieldName] == null ? (float?)item[fieldName] : float.Parse(item[fieldName].ToString());
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="fieldName">Internal name of the field.</param>
        /// <returns></returns>
        public static SPFieldUrlValue GetUrl(this SPListItem item, string fieldName)
        {
            var url = item.GetString(fieldName);
            // The string is in "url, description" form, which the SPFieldUrlValue constructor
            // splits.
            return string.IsNullOrEmpty(url) ? null : new SPFieldUrlValue(url);
        }
    }
}
