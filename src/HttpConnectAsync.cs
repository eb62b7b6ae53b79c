/*
 * Downloads a URL to a file asynchronously and reports each received chunk and the final outcome
 * through two caller-supplied handlers. Download calls BeginGetResponse, retrying a failed start
 * up to RetryCount more times. ResponseCallback then opens the target file and starts the first
 * read. ReadCallback writes each chunk, asks the progress handler whether to cancel, and starts
 * the next read until the stream ends. Each pending step has a 300-second thread-pool wait that
 * aborts the request and reports an error when it expires. The static common.ex tells the
 * callbacks whether an abort came from such a timeout, and closeProc releases the streams and
 * clears webReq.
 */
using Microsoft.VisualBasic.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace mapUpdate
{
    class HttpConnectAsync
    {
        /// <summary>
        /// The progress handler receives a new CancelEventArgs for each chunk. Setting Cancel to
        /// true stops the download after that chunk.
        /// </summary>
        public delegate void DlProgressChangedEventHandler(object sender, CancelEventArgs e);
        public delegate void DlCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
        private event DlProgressChangedEventHandler dlProgressChanged;
        private event DlCompletedEventHandler dlCompleted;
        private string filePath;
        private FileStream fileStream;
        /// <summary>
        /// A single buffer is shared by all reads. This works because the next BeginRead starts
        /// only after the previous chunk has been written.
        /// </summary>
        private byte[] buf;
        private HttpWebRequest webReq = null;
        /// <summary>
        /// Set in ResponseCallback and again by each ReadCallback. closeProc closes it and sets it
        /// to null.
        /// </summary>
        private Stream st = null;
        /// <summary>
        /// Holds the result of the latest BeginGetResponse. Download clears it first and reports a
        /// successful start only if an attempt sets it again.
        /// </summary>
        private IAsyncResult iaResult = null;
        private AsyncCompletedEventArgs compArgs;

        /// <summary>
        /// Aborts the running request, polls every 50 ms until the pending BeginGetResponse
        /// completes, then closes the streams. common.ex is left null here, so the callbacks report
        /// the resulting RequestCanceled as a cancellation with Cancelled true and no Error.
        /// Returns false when webReq is null or a step throws.
        /// </summary>
        public bool Abort()
        {
            bool rtn = false;
            if (webReq != null)
            {
                try
                {
                    webReq.Abort();
                    while (iaResult.IsCompleted != true)
                    {
                        Thread.Sleep(50);
                    }
                    //clean
                    closeProc();
                    rtn = true;
                }
                catch (Exception ex)
                {
                    common.writeLog(common.ErrorLevel.Level3, "ダウンロード中断処理中に失敗");
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                    common.Trace = (ex.StackTrace);
                }
            }
            return rtn;
        }
        /// <summary>
        /// Returns false at once for an empty URL or file name. Otherwise it returns true if some
        /// attempt got BeginGetResponse to return. The transfer's outcome arrives later through the
        /// completion handler.
        /// </summary>
        public bool Download(string pUrl, string pSaveFileName, DlProgressChangedEventHandler pProgressChangeHandler, DlCompletedEventHandler pCompleteHandler)
        {
            common.writeLog(common.ErrorLevel.Level3, "非同期ダウンロード url:" + pUrl + "\r\n\t\tsaveFile:" + pSaveFileName);
            if (pUrl == "")
            {
                return false;
            }
            else if (pSaveFileName == "")
            {
                return false;
            }
            else
            {
                // Handlers are replaced only while webReq is null, that is, when nothing is
                // running or closeProc has run. A null argument keeps the handler from an earlier
                // call.
                if (webReq == null)
                {
                    if (pProgressChangeHandler != null)
                    {
                        dlProgressChanged = pProgressChangeHandler;
                    }
                    if (pCompleteHandler != null)
                    {
                        dlCompleted = pCompleteHandler;
                    }
                }
                filePath = pSaveFileName;
                // 前回のダウンロードの結果を開始できたものと見ない
                iaResult = null;

                // The loop makes at most RetryCount + 1 attempts; with RetryCount 2 it tries i =
                // 0, 1 and 2. A successful start reaches the break at the bottom, while an
                // exception waits and continues.
                for (int i = 0; i <= mapUpdate.Properties.Settings.Default.RetryCount; i++)
                {
                    try
                    {
                        webReq = (HttpWebRequest)WebRequest.Create(pUrl);
                        //Timeout
                        webReq.Timeout = 1000;

                        // webReq is passed as the async state so that ResponseCallback ends the
                        // same request it started.
                        iaResult = webReq.BeginGetResponse(new AsyncCallback(ResponseCallback), webReq);
                        // Cleared before the timeout is armed, so a value left by an earlier
                        // download does not make a later user abort look like a timeout.
                        common.ex = null;
                        //Timeout
                        ThreadPool.RegisterWaitForSingleObject(iaResult.AsyncWaitHandle, (state, timeout) =>
                        {
                            if (timeout)
                            {
                                Exception ex = new WebException("ネットワーク異常を検知しました:on Download");
                                // 中断で呼ばれるコールバックが取り消しとして重ねて知らせないように先に記録する
                                common.ex = ex;
                                var req = (HttpWebRequest)state;
                                if (req != null)
                                    req.Abort();
                                //clean
                                closeProc();
                                compArgs = new AsyncCompletedEventArgs(ex, false, null);
                                dlCompleted(this, compArgs);
                            }
                        }, webReq, TimeSpan.FromSeconds(300), true);
                    }
                    catch (Exception ex)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "非同期ダウンロード開始時に失敗");
                        common.writeLog(common.ErrorLevel.Level1, ex.Message);
                        common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                        common.Trace = (ex.StackTrace);
                        if (i < mapUpdate.Properties.Settings.Default.RetryCount)
                        {
                            // Waits RetryInterval seconds before the next attempt, checking every
                            // 500 ms. For example, an interval of 5 takes about ten sleeps.
                            DateTime t1, t2;
                            TimeSpan ts;
                            t1 = DateTime.Now;
                            t2 = DateTime.Now;
                            ts = t2 - t1;

                            while (ts.TotalSeconds < mapUpdate.Properties.Settings.Default.RetryInterval)
                            {
                                if (common.flagAppExit)
                                {
                                    // Pushing i past RetryCount also ends the outer loop, so an
                                    // app exit stops retrying at once. Download then returns
                                    // according to iaResult.
                                    i = mapUpdate.Properties.Settings.Default.RetryCount + 1;
                                    break;
                                }
                                Thread.Sleep(500);
                                t2 = DateTime.Now;
                                ts = t2 - t1;
                            }

                        }
                        continue;
                    }
                    break;
                }
                if (iaResult == null)
                    return false;
                else
                    return true;
            }
        }
        /// <summary>
        /// Runs on a pool thread once headers arrive. It ends the response, creates or overwrites
        /// the target file, and starts the read chain that continues in ReadCallback.
        /// </summary>
        private void ResponseCallback(IAsyncResult ar)
        {
            try
            {
                HttpWebRequest httpReq = (HttpWebRequest)ar.AsyncState;
                HttpWebResponse httpRes = (HttpWebResponse)httpReq.EndGetResponse(ar);
                Stream resStream = st = httpRes.GetResponseStream();
                fileStream = new FileStream(filePath,
                    FileMode.Create, FileAccess.Write);
                // Each read asks for up to 65,536 bytes, and the stream may return fewer.
                buf = new byte[65536];  //collect size for some little size file
                // The response stream itself is the async state, which ReadCallback takes back as
                // st.
                IAsyncResult readResult = resStream.BeginRead(buf, 0, buf.Length,
                     new AsyncCallback(ReadCallback), resStream);

                //Timeout
                ThreadPool.RegisterWaitForSingleObject(readResult.AsyncWaitHandle, (state, timeout) =>
                {
                    if (timeout)
                    {
                        Exception ex = new WebException("ネットワーク異常を検知しました:on ResponseCallback");
                        // 中断で呼ばれるコールバックが取り消しとして重ねて知らせないように先に記録する
                        common.ex = ex;
                        var req = (HttpWebRequest)state;
                        if (req != null)
                            req.Abort();
                        //clean
                        closeProc();
                        compArgs = new AsyncCompletedEventArgs(ex, false, null);
                        dlCompleted(this, compArgs);
                    }
                }, webReq, TimeSpan.FromSeconds(300), true);

            }
            catch (WebException ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で異常");
                common.writeLog(common.ErrorLevel.Level3, "ex.Status" + ex.Status.ToString());
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = (ex.StackTrace);
                // RequestCanceled follows an abort. If common.ex is null, the abort came from
                // Abort() and is reported as a cancellation. Otherwise a timeout lambda has
                // already reported the error, so nothing more is sent. Both aborting paths call
                // closeProc themselves.
                if (ex.Status == WebExceptionStatus.RequestCanceled)
                {
                    if (common.ex == null)
                    {
                        compArgs = new AsyncCompletedEventArgs(null, true, null);
                        dlCompleted(this, compArgs);
                    }
                }
                else
                {
                    // Other network failures, such as an HTTP error status or a refused
                    // connection, close the stream, clear state and are reported as errors.
                    try
                    {
                        if (st != null)
                        {
                            st.Close();
                        }
                    }
                    catch (Exception ex2)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で失敗 ストーリムクローズ異常");
                        common.writeLog(common.ErrorLevel.Level1, ex2.Message);
                        common.writeLog(common.ErrorLevel.Level1, ex2.StackTrace);
                        common.Trace = (ex2.StackTrace);
                    }
                    //clean
                    closeProc();
                    compArgs = new AsyncCompletedEventArgs(ex, false, null);
                    dlCompleted(this, compArgs);
                }
            }
            catch (Exception ex)
            {
                // For other failures, such as a target file that cannot be created, the handler is
                // notified first. Only after that are the streams closed and any partly written
                // file deleted.
                common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で異常");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = (ex.StackTrace);
                compArgs = new AsyncCompletedEventArgs(ex, false, null);
                dlCompleted(this, compArgs);

                if (st != null)
                {
                    st.Close();
                }

                //clean
                closeProc();

                try
                {
                    if (filePath != null && File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex2)
                {
                    common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で失敗ファイル削除異常");
                    common.writeLog(common.ErrorLevel.Level1, ex2.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex2.StackTrace);
                    common.Trace = (ex2.StackTrace);
                }
            }
        }

        /// <summary>
        /// Handles one finished read. A positive size is written, reported and followed by the next
        /// BeginRead, so reads never overlap. A size of 0 means the body has ended.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                //非同期読み込みからストリームを取得
                st = (Stream)ar.AsyncState;

                int readSize = st.EndRead(ar);
                if (readSize > 0)
                {
                    fileStream.Write(buf, 0, readSize);
                    CancelEventArgs cancelArgs = new CancelEventArgs();
                    dlProgressChanged(this, cancelArgs);
                    // When the handler sets Cancel, the request is aborted and no further read is
                    // started. This method raises no completion on that path.
                    if (cancelArgs.Cancel == true)
                    {
                        if (webReq != null)
                        {
                            webReq.Abort();
                            return;
                        }
                    }
                    IAsyncResult readResult = st.BeginRead(buf, 0, buf.Length,
                       new AsyncCallback(ReadCallback), st);
                    //Timeout
                    ThreadPool.RegisterWaitForSingleObject(readResult.AsyncWaitHandle, (state, timeout) =>
                    {
                        if (timeout)
                        {
                            Exception ex2 = new WebException("ネットワーク異常を検知しました");
                            // 中断で呼ばれるコールバックが取り消しとして重ねて知らせないように先に記録する
                            common.ex = ex2;
                            var req = (HttpWebRequest)state;
                            if (req != null)
                                req.Abort();
                            //clean
                            closeProc();
                            compArgs = new AsyncCompletedEventArgs(ex2, false, null);
                            dlCompleted(this, compArgs);
                        }
                    }, webReq, TimeSpan.FromSeconds(300), true);
                }
                else
                {
                    //clean
                    closeProc();

                    // Zero bytes means the body is complete. The file was closed just above, so it
                    // is whole on disk when the handler sees no Error and Cancelled false.
                    compArgs = new AsyncCompletedEventArgs(null, false, null);
                    dlCompleted(this, compArgs);
                }
            }
            catch (WebException ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "非同期読み込み完了時コールバック内で異常");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = (ex.StackTrace);
                // As in ResponseCallback, a cancellation is reported only when no timeout has
                // recorded common.ex first.
                if (ex.Status == WebExceptionStatus.RequestCanceled)
                {
                    if (common.ex == null)
                    {
                        compArgs = new AsyncCompletedEventArgs(null, true, null);
                        dlCompleted(this, compArgs);
                    }
                }
                //clean
                closeProc();
                // Every WebException here, cancellation included, deletes the partly written file
                // after closeProc has closed it.
                try
                {
                    if (filePath != null && File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex2)
                {
                    common.writeLog(common.ErrorLevel.Level3, "非同期読み込み完了時コールバック内で異常:onReadCallback1");
                    common.writeLog(common.ErrorLevel.Level1, ex2.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex2.StackTrace);
                    common.Trace = (ex2.StackTrace);
                }
                // 取り消し以外の通信異常は後始末の後にエラーとして知らせる
                if (ex.Status != WebExceptionStatus.RequestCanceled)
                {
                    compArgs = new AsyncCompletedEventArgs(ex, false, null);
                    dlCompleted(this, compArgs);
                }
            }
            catch (Exception ex)
            {
                // Failures other than network ones, such as a disk write error, are reported first
                // and then closed and deleted, as in ResponseCallback.
                common.writeLog(common.ErrorLevel.Level3, "非同期読み込み完了時コールバック内で異常:onReadCallback2");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = (ex.StackTrace);
                compArgs = new AsyncCompletedEventArgs(ex, false, null);
                dlCompleted(this, compArgs);

                //clean
                if (st != null)
                {
                    st.Close();
                }
                closeProc();
                try
                {
                    // This path has no existence check before deleting. A failed delete is only
                    // logged.
                    File.Delete(filePath);

                }
                catch (Exception ex2)
                {
                    common.writeLog(common.ErrorLevel.Level3, "非同期読み込み完了時コールバック内で異常:onReadCallback3");
                    common.writeLog(common.ErrorLevel.Level1, ex2.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex2.StackTrace);
                    common.Trace = (ex2.StackTrace);
                }
            }
        }
        /// <summary>
        /// Closes the response and file streams and clears webReq. Each field is touched only while
        /// still set, so a second call finds nothing to close. Clearing webReq is what lets the
        /// next Download accept new handlers.
        /// </summary>
        private void closeProc()
        {
            if (st != null)
            {
                st.Close();
                st = null;
            }
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }
            if (webReq != null)
                webReq = null;
        }
    }
}
