using System;
using System.IO;
using System.Net;

namespace TelroVo.SPChainGang.Core.Util
{
    /// <summary>
    /// Static helper methods for FTP data access
    /// </summary>
    public static class FTPHelper
    {
        /// <summary>
        /// Upload chunk size in bytes.
        /// </summary>
        private static int BUFF_SIZE = 1024;

        /// <summary>
        /// Uploads to SharePoint document CSV FTP.
        /// </summary>
        /// <param name="ftpfilepath">The FTP file path.</param>
        /// <param name="inputfilepath">The input file path.</param>
        /// <param name="ftpHost">The FTP host.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="pass">The pass.</param>        
        /// <returns>Uploading result (URL to uploaded item)</returns>
        public static string UploadToFtp(string ftpfilepath, string inputfilepath, string ftpHost, string userId, string pass)
        {
           // Assumes the target directory already exists, so no MakeDirectory request is sent.
           return UploadToFtp(ftpfilepath, inputfilepath, ftpHost, userId, pass, true);
        }

        /// <summary>
        /// Uploads the input file to the FTP file path.
        /// </summary>
        /// <param name="ftpfilepath">The FTP file path.</param>
        /// <param name="inputfilepath">The input file path.</param>
        /// <param name="ftpHost">The FTP host.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="pass">The pass.</param>
        /// <param name="directoryExist">if set to <c>true</c> [directory exist].</param>
        /// <returns>Uploading result (URL to uploaded item)</returns>
        public static string UploadToFtp(string ftpfilepath, string inputfilepath, string ftpHost, string userId, string pass, bool directoryExist)
        {
            // ftpfilepath must start with "/" so the host and path join correctly.
            String filepath = "ftp://" + ftpHost + ftpfilepath;
            FtpWebRequest ftpReq;
            if (!directoryExist)
            {
                //Create directory
                ftpReq = (FtpWebRequest)
                                FtpWebRequest.Create(filepath.Replace(Path.GetFileName(filepath), "")); //Get Directory Path
                ftpReq.Credentials = new NetworkCredential(userId, pass);
                ftpReq.KeepAlive = true;
                ftpReq.UseBinary = true;
                ftpReq.Method = WebRequestMethods.Ftp.MakeDirectory;
                // MakeDirectory fails with a WebException if the directory already exists.
                using (ftpReq.GetResponse()) { }
                    
            }

            ftpReq = (FtpWebRequest)FtpWebRequest.Create(filepath);
            ftpReq.KeepAlive = true;
            ftpReq.UseBinary = true;
            ftpReq.Credentials = new NetworkCredential(userId, pass);
            // STOR overwrites a file already at that path.
            ftpReq.Method = "STOR";

            using (FileStream stream = File.OpenRead(inputfilepath))
            {
                using (Stream outStream = ftpReq.GetRequestStream())
                {

                    byte[] buff = new byte[BUFF_SIZE];
                    int readCount = BUFF_SIZE;
                    // Stops after the first read shorter than the buffer; that works for local
                    // files but would end early for streams that return partial reads.
                    while (readCount == BUFF_SIZE)
                    {
                        readCount = stream.Read(buff, 0, buff.Length);
                        outStream.Write(buff, 0, readCount);
                    }
                }
            }
            // The response ends the STOR request; a failed upload throws a WebException here.
            using (ftpReq.GetResponse()) { }
            // Returns the directory URL rather than the file URL.
            return "ftp://" + ftpHost + ftpfilepath.Replace(Path.GetFileName(ftpfilepath), ""); //Get Dynamic File Path
        }
    }
}
