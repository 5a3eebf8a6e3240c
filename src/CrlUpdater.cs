/*
 * Downloads certificate revocation lists for the distribution points in the common configuration
 * and adds them to the current user's Root store. The per-user configuration holds each point's
 * last update time. UpdateCrl compares the minutes since that time with the point's interval and
 * fetches through GetCrl, which picks HTTP or FTP by URI scheme. After each store add it saves the
 * new time.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Customs.BravaRia.Configuration;
using Customs.BravaRia.CryptoAPI;

namespace Customs.BravaRia
{
    /// <summary>
    /// Класс, конфигурируемый для автоматического обновления CRL.
    /// </summary>
    public class CrlUpdater
    {
        internal static void UpdateCrl()
        {
            ConfigManager configCommon = ConfigManager.OpenCommon();
            ConfigManager configUser = ConfigManager.OpenUser();

            foreach (CrlDistributionPointConfigurationElement crlPoint in configCommon.Root.CrlDistributionPoints)
            {
                // Points are matched by Url. A point missing from the user configuration is added
                // from the common entry, because the later lookups by the same Url expect it to be
                // there.
                CrlDistributionPointConfigurationElement crlPointUser = configUser.Root.CrlDistributionPoints[crlPoint.Url];
                if (crlPointUser == null)
                {
                    configUser.Root.CrlDistributionPoints.Add(crlPoint);
                }
                // Enabled and Interval come from the common entry, and the user copy supplies only
                // Updated.
                if (crlPoint.CrlUpdatePolicy.Enabled)
                {
                    // Interval is in minutes. With Interval 60 and Updated at 10:00, a run at
                    // 10:59 skips the point and a run at 11:00 downloads it.
                    if (DateTime.Now.Subtract(configUser.Root.CrlDistributionPoints[crlPoint.Url].Updated).TotalMinutes >= crlPoint.CrlUpdatePolicy.Interval)
                    {
                        Uri uri = new Uri(crlPoint.Url);
                        byte[] crl = GetCrl(uri, crlPoint.Login, crlPoint.Password);
                        Utils.AddCrlToStore(crl, StoreName.Root, StoreLocation.CurrentUser);
                        configUser.Root.CrlDistributionPoints[crlPoint.Url].Updated = DateTime.Now;
                        // Saving inside the loop persists each point's time as soon as its CRL is
                        // stored, so an exception on a later point keeps earlier times.
                        configUser.Save();
                    }
                }
            }
        }

        static byte[] GetCrl(Uri uri, string username, string password)
        {
            // Uri reports schemes in lowercase, so https and every other scheme fall through to
            // the exception.
            switch (uri.Scheme)
            {
                case "http":
                    return GetCrlByHttp(uri, username, password);
                case "ftp":
                    return GetCrlByFtp(uri, username, password);
            }
            throw new Exception("Протокол обновления списка отозванных сертификатов не поддерживается.");
        }

        /// <summary>
        /// Reads the response in 1024-byte chunks until Read returns 0, with a 60-second timeout
        /// and the given credentials in place of default ones. Any exception is logged and rethrown
        /// unchanged.
        /// </summary>
        static byte[] GetCrlByHttp(Uri uri, string user, string password)
        {
            Logger.Info("GetCrlByHttp: Uri = {0}", uri);
            try
            {
                MemoryStream mem = new MemoryStream();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.UseDefaultCredentials = false;
                request.Credentials = new NetworkCredential(user, password);
                request.Timeout = 60000;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
                byte[] buff = new byte[1024];
                int readed = stream.Read(buff, 0, 1024);
                while (readed > 0)
                {
                    mem.Write(buff, 0, readed);
                    readed = stream.Read(buff, 0, 1024);
                }
                stream.Close();
                response.Close();
                mem.Close();
                // MemoryStream.ToArray still works after Close, so all buffered bytes are
                // returned.
                return mem.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error("Необработанное исключение: {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Binary mode keeps the CRL bytes from being altered as text. Passive mode makes the
        /// client open the data connection.
        /// </summary>
        static byte[] GetCrlByFtp(Uri uri, string user, string password)
        {
            Logger.Info("GetCrlByFtp: Uri = {0}", uri);
            try
            {
                MemoryStream mem = new MemoryStream();
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                request.UseBinary = true;
                request.UsePassive = true;
                request.Credentials = new NetworkCredential(user, password);
                request.Timeout = 60000;
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
                byte[] buff = new byte[1024];
                int readed = stream.Read(buff, 0, 1024);
                while (readed > 0)
                {
                    mem.Write(buff, 0, readed);
                    readed = stream.Read(buff, 0, 1024);
                }
                stream.Close();
                response.Close();
                mem.Close();
                return mem.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error("Необработанное исключение: {0}", ex);
                throw;
            }
        }
    }
}
