using Microsoft.SharePoint;
using TelroVo.SPChainGang.Core.Constants;

namespace TelroVo.SPChainGang.Core.ExtensionMethods
{
    /// <summary>
    /// The extension methods helper class
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// Add new item to the list without retrieving list items (use empty query)
        /// </summary>
        /// <param name="list">List in context of which item should be added</param>
        /// <returns>The empty item appended to the list</returns>
        public static SPListItem OptimizedAddItem(this SPList list)
        {
            // GetItems with the empty query returns a collection that holds no rows, so Add
            // creates a new item without loading the whole list first.
            return list.GetItems(GlobalConstants.EmptyQuery).Add();
        }

        /// <summary>
        /// Add new item to the list without retrieving list items (use empty query)
        /// </summary>
        /// <param name="list">List in context of which item should be added</param>
        /// <param name="folderUrl">The folder relative url</param>
        /// <param name="fileSystemObjectType">The file system object type</param>
        /// <returns>The empty item appended to the list</returns>
        public static SPListItem OptimizedAddItem(this SPList list, string folderUrl, SPFileSystemObjectType fileSystemObjectType)
        {
            // Same empty-query approach; folderUrl picks the folder the new item or folder is
            // created in, and the file system object type decides whether it is a file or a
            // folder.
            return list.GetItems(GlobalConstants.EmptyQuery).Add(folderUrl, fileSystemObjectType);
        }

        /// <summary>
        /// Add new item to the list without retrieving list items (use empty query)
        /// </summary>
        /// <param name="list">List in context of which item should be added</param>
        /// <param name="folderUrl">The folder URL.</param>
        /// <param name="fileSystemObjectType">The file system object type.</param>
        /// <param name="leafName">The leaf name.</param>
        /// <returns>The empty item appended to the list</returns>
        public static SPListItem OptimizedAddItem(this SPList list, string folderUrl, SPFileSystemObjectType fileSystemObjectType, string leafName)
        {
            // The leafName overload also sets the new object's name, which is what creating a
            // named folder through the collection needs.
            return list.GetItems(GlobalConstants.EmptyQuery).Add(folderUrl, fileSystemObjectType, leafName);
        }
    }
}
