/*
 * Makes the updater's plain HTTP calls: a HEAD request for a file's size, a file download with
 * retries, and a form POST of log text. RequestFile chooses its path by the progress callback.
 * With one, each attempt goes to HttpRangeDownload, which resumes into the existing destination
 * file; without one, WebClient fetches the whole file. Both paths clear
 * Updater.UpdateLogSrvErrorMsg first, and a failed attempt may refill it. The static retry count
 * is shared by every call.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using UCUpdater.Lip;



namespace UCUpdater
{
    static class HttpDownloader
    {
        public enum ErrorCode
        {
            Success,
            NotFound,
            Fail,
        }

        #region Property
        /// <summary>
        /// Number of retries after the first attempt, so 0 gives a single try. Each retry loop
        /// reads it on every pass.
        /// </summary>
        public static uint RetryCount { get { return sRetryCnt; } set { sRetryCnt = value; } }
        #endregion Property

        #region Function


        /// <summary>
        /// Reads Content-Length from a HEAD response, so no body is fetched. A response without a
        /// length gives -1, which is reported as Fail with fileSize left at -1; a zero-length file
        /// counts as Success. A malformed URI throws UriFormatException, which is not caught here.
        /// </summary>
        public static ErrorCode RequestFileSize(string uriString, out long fileSize)
        {
            // Assigned first so that a failed request leaves it at 0.
            fileSize = 0;
            try
            {
                WebRequest request = HttpWebRequest.Create(new Uri(uriString));
                request.Method = "HEAD";
                request.Proxy = null;
                using (WebResponse response = request.GetResponse())
                {
                    fileSize = response.ContentLength;
                    return (fileSize < 0 ? ErrorCode.Fail : ErrorCode.Success);
                }
            }
            catch (WebException e)
            {
                if (e != null)
                {
                    DebugLog.WriteError("HttpDownloader.RequestFileSize exception : " + e.Message + " STATUS : " + e.Status + " PATH : " + uriString);
                }
                return ErrorCode.Fail;
            }
        }

        /// <summary>
        /// Receives the byte count of one chunk, at most 20480, not a running total.
        /// </summary>
        public delegate void DownloadProgress(long downloadedBytes);
        /// <summary>
        /// Returns false at once for an empty uri or dest. With a callback, each retry resumes from
        /// whatever earlier attempts wrote into dest. A failure while Updater.sStopThread is set
        /// ends the loop without further retries.
        /// </summary>
        public static bool RequestFile(string uri, string dest, DownloadProgress downloadCb)
        {
            // Cleared so that text left by an earlier download is not reported for this one.
            Updater.UpdateLogSrvErrorMsg = "";

            bool ret = false;

            if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(dest))
                return false;

            if (downloadCb != null)
            {
                for (uint i = 0; i <= sRetryCnt; i++)
                {
                    if (AsyncWebClientDownload(uri, dest, downloadCb) == false)
                    {
                        if (Updater.sStopThread)
                        {
                            DebugLog.Write("Stop Thread : AyncWebClientDownload");
                            break;
                        }
                        DebugLog.WriteError("AyncWebClientDownload Retry Count : " + i);
                    }
                    else
                    {
                        ret = true;
                        break;
                    }
                }
            }
            else
            {
                return RequestFile(uri, dest);
            }

            return ret;
        }

        public static bool RequestFile(string uri, string dest)
        {
            Updater.UpdateLogSrvErrorMsg = "";

            bool ret = false;
            // Makes RetryCount + 1 attempts, as the other overload does: RetryCount 1 makes two.
            for (uint i = 0; i <= sRetryCnt; i++)
            {
                if (WebClientDownload(uri, dest) == false)
                {
                    DebugLog.WriteError("WebClientDownload Retry Count : " + i);
                }
                else
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        private static bool AsyncWebClientDownload(string uri, string dest, DownloadProgress downloadCb)
        {
            if (downloadCb == null)
                return false;

            return HttpRangeDownload.HTTPRangeDownload(uri, dest, downloadCb);
        }


        /// <summary>
        /// Returns true on success, and also on a 404 for the game-version file, so a missing
        /// version file does not fail the download. Other WebExceptions are logged with the
        /// response headers and return false. Other exception types are not caught.
        /// </summary>
        private static bool WebClientDownload(string uri, string dest)
        {
            using (WebClient webClient = new WebClient())
            {
                try
                {
                    webClient.Proxy = null;
                    webClient.DownloadFile(new Uri(uri), dest);
                    return true;
                }
                catch (WebException e)
                {
                    if (IsVersionFile(dest) == true && e.Response is HttpWebResponse && HttpStatusCode.NotFound == ((HttpWebResponse)e.Response).StatusCode)
                    {
                        DebugLog.Write(UCPath.SyncUpdateGameVersion + " does not exist.");
                        return true;
                    }

                    if (webClient != null && webClient.ResponseHeaders != null)
                    {
                        DebugLog.WriteError("WebException Http Header : " + webClient.ResponseHeaders.ToString());
                    }

                    if (e != null)
                    {
                        DebugLog.WriteError("HttpDownloader.RequestFile exception : " + e.Message + " STATUS : " + e.Status + " PATH : " + uri);
                    }

                    if (e.Response != null && null != e.Response.ResponseUri)
                    {
                        // '%20' is the URL encoding of a space.
                        Updater.UpdateLogSrvErrorMsg = e.Response.ResponseUri.ToString() + "%20Exception : " + e.Message + "%20Status : " + e.Status;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// uri가 버전파일인가?
        /// </summary>
        private static bool IsVersionFile(string verFile)
        {
            if (string.IsNullOrEmpty(verFile))
            {
                DebugLog.WriteError("verFile was null or empty. check it.");
                return false;
            }

            var tokens = verFile.Split('/');
            if (tokens[tokens.Length - 1].CompareTo(UCPath.SyncUpdateGameVersion) != 0)
                return false;

            return true;
        }

        /// <summary>
        /// Posts content as UTF-8 form data with a 2-second timeout and no proxy. Content-Length is
        /// the UTF-8 byte count, so one Hangul syllable adds 3. Success means a reply with a known
        /// length, even 0. Every exception becomes Fail, so logging never throws to the caller.
        /// </summary>
        public static ErrorCode RequestUpdateLog(string uriString, string content)
        {
            if (string.IsNullOrEmpty(uriString) || string.IsNullOrEmpty(content))
            {
                return ErrorCode.Fail;
            }

            try
            {
                WebRequest request = HttpWebRequest.Create(new Uri(uriString));
                request.Method = "POST";
                request.Proxy = null;
                request.Timeout = 2000;
                byte[] data = Encoding.UTF8.GetBytes(content);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;
                using (Stream streamWriter = request.GetRequestStream())
                {
                    streamWriter.Write(data, 0, data.Length);
                }

                using (WebResponse response = request.GetResponse())
                {
                    return (response.ContentLength < 0 ? ErrorCode.Fail : ErrorCode.Success);
                }
            }
            catch (WebException e)
            {
                if (e != null)
                {
                    DebugLog.WriteError("RequestUpdateLog exception : " + e.Message + " STATUS : " + e.Status + " PATH : " + uriString);
                }
                return ErrorCode.Fail;
            }
            catch (Exception e)
            {
                if (e != null)
                {
                    DebugLog.WriteError("RequestUpdateLog exception : " + e.Message + " PATH : " + uriString);
                }
                return ErrorCode.Fail;
            }
        }

#endregion Function

#region Variable

        private static uint sRetryCnt = 1;

#endregion Variable

    }
}
