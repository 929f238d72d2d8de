using Microsoft.SharePoint;
using System;
using System.IO;



namespace TelroVo.SPChainGang.Core.Util
{
    public static class SPDocumentLibraryHelper
    {
        public static SPFile UploadFileToDocumentLibrary(SPList list, string filenameToUpload)
        {
            string fileName = Path.GetFileName(filenameToUpload);
            return UploadFileToDocumentLibrary(list, filenameToUpload, fileName);
        }

        public static SPFile UploadFileToDocumentLibrary(SPFolder folder, string filenameToUpload)
        {
            string fileName = Path.GetFileName(filenameToUpload);
            return UploadFileToDocumentLibrary(folder, filenameToUpload, fileName);
        }

        public static SPFile UploadFileToDocumentLibrary(SPList list, string filenameToUpload, string fileNameInDocumentLibrary)
        {
            return UploadFileToDocumentLibrary(list.RootFolder, filenameToUpload, fileNameInDocumentLibrary);
        }

        /// <summary>
        /// Reads the whole local file into memory, so its size must fit in an int, then adds it to
        /// the folder, overwriting a file of the same name.
        /// </summary>
        public static SPFile UploadFileToDocumentLibrary(SPFolder folder, string filenameToUpload, string fileNameInDocumentLibrary)
        {
            //  Which file do you want to add to the document library?
            FileStream fileStream = System.IO.File.OpenRead(filenameToUpload);

            try
            {
                //Add the file to the specified SharePoint document library.
                byte[] contents = new byte[Convert.ToInt32(fileStream.Length)]; //Allocate a buffer for reading of the file

                fileStream.Read(contents, 0, Convert.ToInt32(fileStream.Length)); //Read the file into the buffer

                SPFile spFile = folder.Files.Add(folder.Url + "/" + fileNameInDocumentLibrary, contents, true); //Now, upload the file to SharePoint, overwriting an existing one.

                //We should now update the document library so that we can see the file there
                folder.ParentWeb.Lists[folder.ParentListId].Update();
                return spFile;
            }
            finally
            {
                // The stream is closed even when reading or uploading throws.
                if (fileStream != null)
                    fileStream.Dispose();
            }
        }
    }
}
