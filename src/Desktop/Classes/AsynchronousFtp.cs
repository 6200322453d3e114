using System;
using System.IO;
using System.Net;

namespace Desktop.Classes
{
    /// <summary>
    /// FTP transfers for the export upload. Each call returns once the server has answered and
    /// throws when the request failed.
    /// </summary>
    public class AsynchronousFtp
    {
        /// <summary>
        /// args: user, password, remote uri.
        /// </summary>
        public static void DeleteFileFromServer(string[] args)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(args[2]);
            request.Method = WebRequestMethods.Ftp.DeleteFile;
            request.Credentials = new NetworkCredential(args[0], args[1]);
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                Console.WriteLine("FTP delete: {0}", response.StatusDescription);
            }
        }

        /// <summary>
        /// args: user, password, local file, remote uri.
        /// </summary>
        public static void SendFile(string[] args)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(args[3]);
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = new NetworkCredential(args[0], args[1]);
            byte[] bytes = File.ReadAllBytes(args[2]);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                Console.WriteLine("FTP upload: {0}", response.StatusDescription);
            }
        }
    }
}
