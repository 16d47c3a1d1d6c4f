/*
 * Downloads a URL into a file, resuming from the file's current length with an HTTP Range request
 * and reading the body through a chain of asynchronous reads. The calling thread starts the first
 * BeginRead and then blocks on an AutoResetEvent. Each ReadAsyncCallback writes its chunk, reports
 * it and starts the next read, until end of stream, an error or a stop sets the event. sIsSuccess,
 * tested and cleared under sDownCompleteLock, decides the result and lets only one path close the
 * streams and set the event. All state, including the single read buffer, is static.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Threading;
using UCUpdater.Lip;


namespace UCUpdater
{
    static class HttpRangeDownload
    {
        /// <summary>
        /// Marks a running download failed and wakes the waiting HTTPRangeDownload. It does not
        /// close the streams; the using block in that method disposes them as it returns. It only
        /// logs when no download is running, since sInfo is null before the first download and is
        /// emptied by Init after each one.
        /// </summary>
        public static void StopDownload()
        {
            lock (sDownCompleteLock)
            {
                if (sInfo != null && sInfo.mFs != null && sInfo.mStream != null && sIsSuccess == true)
                {
                    DebugLog.Write("StopDownload (HR)");
                    sIsSuccess = false;
                    sDownloadCompleteEvent.Set();
                }
                else
                {
                    DebugLog.Write("download data is null");
                }
            }
        }

        /// <summary>
        /// Returns true only when the reads reach the end of the response with no stop or error. A
        /// missing dest is created empty and fetched from byte 0. Otherwise the request starts
        /// after the current length: a 30000-byte part file sends Range: bytes=30000- and the reply
        /// is written from offset 30000.
        /// </summary>
        public static bool HTTPRangeDownload(string uri, string dest, HttpDownloader.DownloadProgress downloadCb)
        {
            var fileInfo = new System.IO.FileInfo(dest);
            // exist file
            if (fileInfo.Exists == false)
            {
                // Created and closed at once so the FileStream below can open it with
                // FileMode.Open.
                System.IO.File.Create(dest).Close();
                sStartPoint = 0;
            }
            else
            {
                sStartPoint = fileInfo.Length;
            }

            // Set before the first read so the callbacks and StopDownload see a running download.
            // Whichever path ends it as failed clears it.
            sIsSuccess = true;
            {
                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(uri);
                httpReq.AddRange((int)sStartPoint);
                httpReq.Timeout = 4000;

                try
                {
                    using (HttpWebResponse httpResponse = (HttpWebResponse)httpReq.GetResponse())
                    using (Stream stream = httpResponse.GetResponseStream())
                    using (FileStream fs = new FileStream(dest, FileMode.Open))
                    {
                        // A server that ignores the range answers 200 with the whole file, which
                        // then replaces the part file.
                        if (httpResponse.StatusCode != HttpStatusCode.PartialContent)
                        {
                            sStartPoint = 0;
                            fs.SetLength(0);
                        }
                        fs.Seek(sStartPoint, System.IO.SeekOrigin.Begin);
                        sBuffer.Initialize();
                        var info = new HttpRangeInfo();
                        info.mFs = fs;
                        info.mStream = stream;
                        info.mDownloadCB = downloadCb;
                        info.mHeaders = httpResponse.Headers.ToString();

                        sInfo = info;

                        stream.ReadTimeout = 4000;
                        stream.BeginRead(sBuffer, OFFSET, READ_LENGTH, new AsyncCallback(ReadAsyncCallback), info);
                        // WaitOne has no timeout, so only a callback or StopDownload releases this
                        // thread.
                        sDownloadCompleteEvent.WaitOne();
                    }
                    // Empties the shared info, so a late StopDownload or callback for this
                    // download finds mFs null and does nothing.
                    sInfo.Init();
                }
                catch (WebException e)
                {
                    if (httpReq != null && httpReq.Headers != null)
                    {
                        DebugLog.WriteError("HttpWebRequest Http Header : " + httpReq.Headers.ToString());
                    }

                    if (e != null)
                    {
                        DebugLog.WriteError("HTTPRangeDownload Exception : " + e.Message + " STATUS : " + e.Status + " PATH : " + uri);
                        DebugLog.WriteError("StackTrace : " + e.StackTrace);
                    }

                    if (e.Response != null && null != e.Response.ResponseUri)
                    {
                        Updater.UpdateLogSrvErrorMsg = e.Response.ResponseUri.ToString() + "%20Exception : " + e.Message + "%20Status : " + e.Status;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    if (httpReq != null && httpReq.Headers != null)
                    {
                        DebugLog.WriteError("HttpWebRequest Http Header : " + httpReq.Headers.ToString());
                    }

                    if (e != null)
                    {
                        DebugLog.WriteError("HTTPRangeDownload Exception : " + e.Message + " PATH : " + uri);
                        DebugLog.WriteError("StackTrace : " + e.StackTrace);
                        Updater.UpdateLogSrvErrorMsg = "%20Exception : " + e.Message;
                    }
                    return false;
                }
            }
            return sIsSuccess;
        }

        /// <summary>
        /// An AutoResetEvent resets as it releases the waiter, so each download waits for its own
        /// signal. A Set with no waiter stays signalled until the next WaitOne.
        /// </summary>
        private static AutoResetEvent sDownloadCompleteEvent = new AutoResetEvent(false);

        /// <summary>
        /// Handles one completed read: ends it, writes the bytes at the file's current position,
        /// reports the count and starts the next read into the same buffer. Each ending path takes
        /// sDownCompleteLock and acts only while sIsSuccess is true, so the first of end of stream,
        /// stop, unreadable stream or exception wins.
        /// </summary>
        private static void ReadAsyncCallback(IAsyncResult ar)
        {
            var info = ar.AsyncState as HttpRangeInfo;
            if (info == null || info.mFs == null || info.mStream == null)
            {
                lock (sDownCompleteLock)
                {
                    // The sIsSuccess check under the lock makes sure only one path sets the event
                    // and closes the streams. An info that Init has emptied belongs to a download
                    // that has already returned, so its late read leaves the current one alone.
                    if (sIsSuccess == true && info == null)
                    {
                        DebugLog.Write("ReadAsyncCallback info null");
                        sIsSuccess = false;
                        sDownloadCompleteEvent.Set();
                    }
                }
                return;
            }

            // A stop is noticed at the next completed read. That read's bytes are neither ended
            // nor written, while the bytes already in the file stay there for a later resume.
            if (Updater.sStopThread)
            {
                lock (sDownCompleteLock)
                {
                    if (sIsSuccess == true)
                    {
                        DebugLog.Write("ReadAsyncCallback sStopThread");
                        info.mFs.Close();
                        info.mStream.Close();
                        sIsSuccess = false;
                        sDownloadCompleteEvent.Set();
                    }
                }
                return;
            }

            try
            {
                if (info.mStream.CanRead == true)
                {
                    int read = info.mStream.EndRead(ar);
                    if (read != 0)
                    {
                        if (info.mDownloadCB != null)
                        {
                            // BeginInvoke runs the progress callback on a thread-pool thread, so
                            // this read does not wait for it.
                            info.mDownloadCB.BeginInvoke(read, null, null);
                        }
                        // Written before the next BeginRead because that read fills the same
                        // sBuffer.
                        info.mFs.Write(sBuffer, OFFSET, read);
                        info.mStream.BeginRead(sBuffer, OFFSET, READ_LENGTH, new AsyncCallback(ReadAsyncCallback), info);
                    }
                    else
                    {
                        // A zero-byte read means the end of the response, so the download finished
                        // successfully, unless a stop got the lock first and already signalled.
                        lock (sDownCompleteLock)
                        {
                            if (sIsSuccess == true)
                            {
                                info.mFs.Close();
                                info.mStream.Close();
                                // The info is the object sInfo points to, so emptying it also
                                // tells StopDownload the download is over. sIsSuccess stays true
                                // as the result.
                                info.Init();
                                info = null;
                                sDownloadCompleteEvent.Set();
                            }
                        }
                    }
                }
                else
                {
                    DebugLog.Write("ReadAsyncCallback mStream.CanRead Fail");
                    lock (sDownCompleteLock)
                    {
                        if (sIsSuccess == true)
                        {
                            sIsSuccess = false;
                            info.mFs.Close();
                            info.mStream.Close();
                            sDownloadCompleteEvent.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (info.mHeaders != null)
                {
                    DebugLog.WriteError("ReadAsyncCallback Exception Http Header : " + info.mHeaders);
                }

                if (e != null)
                {
                    DebugLog.WriteError("ReadAsyncCallback Exception : " + e.Message);
                    DebugLog.WriteError("StackTrace : " + e.StackTrace);
                    Updater.UpdateLogSrvErrorMsg = "%20Exception : " + e.Message;
                }

                // Exceptions from EndRead, the file write or the next BeginRead all end the
                // download as failed here.
                lock (sDownCompleteLock)
                {
                    if (sIsSuccess == true)
                    {
                        sIsSuccess = false;
                        info.mFs.Close();
                        info.mStream.Close();
                        sDownloadCompleteEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Travels as the async state of every read, so each callback finds the streams and
        /// progress callback of its download. Init drops the stream references and the headers.
        /// </summary>
        private class HttpRangeInfo
        {
            public FileStream mFs;
            public Stream mStream;
            public HttpDownloader.DownloadProgress mDownloadCB;
            public string mHeaders;

            public void Init()
            {
                mFs = null;
                mStream = null;
                mHeaders = null;
            }
        }
        const int READ_LENGTH = 20480;
        private const int OFFSET = 0;

        static byte[] sBuffer = new byte[READ_LENGTH];
        static long sStartPoint;
        static bool sIsSuccess = false;
        static HttpRangeInfo sInfo = null;
        static object sDownCompleteLock = new object();
    }
}
