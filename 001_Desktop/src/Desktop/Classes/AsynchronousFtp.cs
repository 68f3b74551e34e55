using System.IO;
using System.Net;

namespace Desktop.Classes
{
    /// <summary>
    /// FTP transfers of the collector export. Each call takes its arguments as an array, as a
    /// background job would, and throws on failure for the caller to log.
    /// </summary>
    public static class AsynchronousFtp
    {
        internal static FtpWebRequest Request(string user, string pass, string uri, string method, bool passive = true)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Credentials = new NetworkCredential(user, pass);
            request.UseBinary = true;
            request.UsePassive = passive;
            request.KeepAlive = false;
            return request;
        }

        /// <summary>
        /// args: user, password, file URI.
        /// </summary>
        public static void DeleteFileFromServer(string[] args)
        {
            using (WebResponse response = Request(args[0], args[1], args[2], WebRequestMethods.Ftp.DeleteFile).GetResponse())
            {
            }
        }

        /// <summary>
        /// args: user, password, local file, target URI.
        /// </summary>
        public static void SendFile(string[] args)
        {
            FtpWebRequest request = Request(args[0], args[1], args[3], WebRequestMethods.Ftp.UploadFile);
            byte[] data = File.ReadAllBytes(args[2]);
            request.ContentLength = data.Length;
            using (Stream s = request.GetRequestStream())
                s.Write(data, 0, data.Length);
            using (WebResponse response = request.GetResponse())
            {
            }
        }
    }
}
