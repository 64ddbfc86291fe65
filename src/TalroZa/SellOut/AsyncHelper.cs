/*
 * Sends HTTP requests and downloads files on background threads, and returns the outcome as an
 * HttpAsyncResult or, for downloads, the release ID. Each method wraps the callback-based
 * BeginGetResponse in Task.Run. It then blocks that pool thread on a ManualResetEvent until the
 * callback has filled in a result object that both threads share, so the awaited task completes
 * only after the response has been read. Failures are caught rather than thrown and are reported
 * through IsError and ErrorMessage. The POST path also copies the access_token response header
 * into SellOutManager.Instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Threading;
using System.IO.IsolatedStorage;
using System.IO;
using System.Xml.Serialization;
using LogManagerNameSpace;

namespace TalroZa.SellOut
{
    /// <summary>
    /// Callers share one instance through Instance. The class has no fields, so all per-call state
    /// lives in locals that the callbacks capture.
    /// </summary>
    public class AsyncHelper
    {
        public static AsyncHelper Instance
        {
            get 
            {
                return Nested.instance;
            }
        }
        /// <summary>
        /// The empty static constructor stops the runtime from initializing this class early, so
        /// the single AsyncHelper is created on the first read of Instance. The CLR runs that
        /// initialization exactly once, even under concurrent access.
        /// </summary>
        private class Nested
        {
            static Nested() { }
            internal static readonly AsyncHelper instance = new AsyncHelper();
        }

        // POST
        public async Task<HttpAsyncResult> HttpPostAsync(WebRequest httpRequest, string szBody)
        {
            // The callback fills this object and the method returns it. IsError becomes false only
            // when a response arrives whose body contains the text deviceHeartbeatConfVO, so a 200
            // reply with any other body still counts as an error.
            HttpAsyncResult retVal = new HttpAsyncResult();

            try//인터넷에 접속되지 않았을 때까지 처리,타임아웃
            {
                 // The callback writes this variable, which it captures, and it is never read
                 // after the wait.
                 HttpWebResponse httpResponse = null;
                // Task.Run moves the blocking wait onto a pool thread, so the awaiting caller is
                // not held while the request is in flight.
                await Task.Run(() =>
                {
                    try
                    {                      
                        // The event hands control back from the callback to this thread. Without
                        // the WaitOne below, Task.Run would finish right after BeginGetResponse,
                        // and retVal would be returned before the callback had written to it.
                        ManualResetEvent allDone = new ManualResetEvent(false);
                        httpRequest.BeginGetResponse((r) =>
                        {
                            try
                            {
                                // For non-success status codes such as 404 or 500, EndGetResponse
                                // throws a WebException, so those replies are handled in the catch
                                // below and not here.
                                httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(r);

                                if (httpResponse != null)
                                {
                                    using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
                                    {
                                        retVal.szResponse = sr.ReadToEnd();
                                    }

                                    // The check is a plain substring test on the raw body. Any
                                    // reply that mentions the heartbeat configuration element
                                    // passes, and an error body without that text sets IsError
                                    // even though the server answered.
                                    if (retVal.szResponse.Contains("deviceHeartbeatConfVO"))
                                    {
                                        retVal.IsError = false;
                                    }
                                    else
                                    {
                                        retVal.IsError = true;
                                    }

                                    // 시스템 서비스에서도 Access Token 받아와서 사용
                                    SellOutManager.Instance.Access_Token = httpResponse.Headers["access_token"];
                                    allDone.Set();
                                }
                            }
                            catch (WebException webEx)
                            {
                                LogManager.Instance.Log("HttpPostAsync - WebException1 = " + webEx.Message);
                                retVal.IsError = true;

                                retVal.ErrorMessage = webEx.Message;
                                
                                // An HTTP error reply arrives here with its response attached. Its
                                // body is still read into szResponse, so callers can see IsError
                                // true together with the server's error text.
                                if (webEx.Response != null)
                                {
                                    HttpWebResponse errResp = webEx.Response as HttpWebResponse;
                                    if (errResp != null)
                                    {
                                        LogManager.Instance.Log(
                                            String.Format("HttpPostAsync - WebException1 - StatusCode = {0:D}, Description = {1}.",
                                            errResp.StatusCode, errResp.StatusDescription));

                                        // 시스템 서비스에서도 Access Token 받아와서 사용
                                        if (errResp.Headers["access_token"] != null)
                                        {
                                            // Unlike the success path, the token here is replaced
                                            // only when the error reply carries one, so an error
                                            // without the header keeps the earlier token.
                                            SellOutManager.Instance.Access_Token = errResp.Headers["access_token"];
                                        }

                                        using (StreamReader sr = new StreamReader(errResp.GetResponseStream()))
                                        {
                                            retVal.szResponse = sr.ReadToEnd();
                                        }
                                    }
                                }
                                else
                                {
                                    // Failures with no HTTP reply, such as a connection failure,
                                    // have a null Response, so szResponse is left as it was.
                                    LogManager.Instance.Log("HttpPostAsync - WebException1 - ex.Response = null");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogManager.Instance.Log("HttpPostAsync - Exception = " + ex.Message);
                                retVal.IsError = true;
                                retVal.ErrorMessage = ex.Message;
                            }
                            // Set runs after the try and after either catch block, so WaitOne is
                            // released whether the body was read or an exception was caught.
                            allDone.Set();
                        }, httpRequest);


                        // Returns only once the callback has called Set.
                        allDone.WaitOne();

                    }
                    catch (WebException webEx)
                    {
                        // This catch sees exceptions that BeginGetResponse throws synchronously,
                        // before any callback runs. It handles a WebException the same way the
                        // callback does: it logs the status, updates the token and reads the body.
                        LogManager.Instance.Log("HttpPostAsync - WebException2 = " + webEx.Message);
                        retVal.IsError = true;
                        
                        retVal.ErrorMessage = webEx.Message;
                        if (webEx.Response != null)
                        {
                            HttpWebResponse errResp = webEx.Response as HttpWebResponse;
                            if (errResp != null)
                            {
                                LogManager.Instance.Log(
                                    String.Format("HttpPostAsync - WebException2 - StatusCode = {0:D}, Description = {1}.",
                                    errResp.StatusCode, errResp.StatusDescription));

                                // 시스템 서비스에서도 Access Token 받아와서 사용
                                if (errResp.Headers["access_token"] != null)
                                {
                                    SellOutManager.Instance.Access_Token = errResp.Headers["access_token"];
                                }

                                using (StreamReader sr = new StreamReader(errResp.GetResponseStream()))
                                {
                                    retVal.szResponse = sr.ReadToEnd();
                                }
                            }
                        }
                        else
                        {
                            LogManager.Instance.Log("HttpPostAsync - WebException2 - ex.Response = null");
                        }

                    }
                    catch (Exception exc)
                    {
                        // Any other synchronous failure sets only IsError and ErrorMessage, with
                        // no log entry.
                        retVal.IsError = true;
                        retVal.ErrorMessage = exc.Message;
                    }
                });


                return retVal;
            }
            catch (Exception ex)
            {
                // Reached only if the Task itself faults, because the inner catches absorb errors
                // first.
                retVal.IsError = true;

                retVal.ErrorMessage = ex.Message;
                return retVal;
            }
        }

        // GET STRING
        // 동기함수 비동기 처리
        public async Task<HttpAsyncResult> HttpGetAsync(string uri)
        {
            // Unlike HttpPostAsync, any response that reaches the success path counts as success
            // whatever its body, and the access token is not touched.
            HttpAsyncResult retVal = new HttpAsyncResult();
            // The URI is parsed and the request created before the try, so a malformed or null uri
            // faults the returned task with that exception instead of yielding an IsError result.
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(uri));
            HttpWebResponse httpResponse = null;
            httpRequest.Method = "GET";
            try//인터넷에 접속되지 않았을 때까지 처리
            {
                await Task.Run(() =>
                {
                    ManualResetEvent allDone = new ManualResetEvent(false);
                    httpRequest.BeginGetResponse((r) =>
                    {
                        try
                        {
                            //비동기 호출
                            httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(r);
                            Stream stream = httpResponse.GetResponseStream();
                            StreamReader sr = new StreamReader(stream);
                            // szResponse is filled before IsError is cleared, so a failed read
                            // leaves IsError to the catch blocks below.
                            retVal.szResponse = sr.ReadToEnd();

                            retVal.IsError = false;
                            sr.Close();
                            sr.Dispose();
                            stream.Close();
                            stream.Dispose();

                        }
                        catch (WebException ex)
                        {
                            // For a cancelled request, ErrorMessage holds the status name instead
                            // of the exception text: an aborted request gives ErrorMessage
                            // "RequestCanceled". Every other WebException, including HTTP error
                            // codes, keeps its message, and no error body is read.
                            if (ex.Status == WebExceptionStatus.RequestCanceled) // 타임아웃
                            {
                                retVal.IsError = true;
                                retVal.ErrorMessage = ex.Status.ToString();
                            }
                            else
                            {
                                retVal.IsError = true;
                                retVal.ErrorMessage = ex.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            retVal.IsError = true;
                            retVal.ErrorMessage = ex.Message;
                        }
                        allDone.Set();
                    }, httpRequest);//비동기 호출 Async
                    // Holds the pool thread until the callback signals, so retVal is complete when
                    // the await resumes.
                    allDone.WaitOne();

                });
            }
            catch (WebException ex)
            {
                // Only exceptions that escape Task.Run reach these catches, such as one thrown
                // synchronously by BeginGetResponse.
                retVal.IsError = true;

                retVal.ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                retVal.IsError = true;
                retVal.ErrorMessage = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Same flow as the string overload, but for a request the caller built, so headers and
        /// other settings already set are kept. Every WebException, including a cancelled one,
        /// yields its own message. The callback casts to HttpWebResponse, so a response that is not
        /// HTTP ends in the general catch with IsError set.
        /// </summary>
        public async Task<HttpAsyncResult> HttpGetAsync(WebRequest httpRequest)
        {
            HttpAsyncResult retVal = new HttpAsyncResult();
            HttpWebResponse httpResponse = null;
            // Method is overwritten on the caller's own object before the request is sent.
            httpRequest.Method = "GET";
            try//인터넷에 접속되지 않았을 때까지 처리
            {
                await Task.Run(() =>
                {
                    ManualResetEvent allDone = new ManualResetEvent(false);
                    httpRequest.BeginGetResponse((r) =>
                    {
                        try
                        {
                            //비동기 호출
                            httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(r);
                            Stream stream = httpResponse.GetResponseStream();
                            StreamReader sr = new StreamReader(stream);
                            retVal.szResponse = sr.ReadToEnd();

                            retVal.IsError = false;
                            sr.Close();
                            sr.Dispose();
                            stream.Close();
                            stream.Dispose();

                        }
                        catch (WebException ex)
                        {
                            retVal.IsError = true;

                            retVal.ErrorMessage = ex.Message;
                        }
                        catch (Exception ex)
                        {
                            retVal.IsError = true;

                            retVal.ErrorMessage = ex.Message;
                        }
                        allDone.Set();
                    }, httpRequest);//비동기 호출 Async
                    allDone.WaitOne();

                });
            }
            catch (WebException ex)
            {
                retVal.IsError = true;

                retVal.ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                retVal.IsError = true;

                retVal.ErrorMessage = ex.Message;
            }
            return retVal;
        }

        // File Download
        public async Task<String> HttpGetFileAsync(string uri, string releaseID)
        {
            // retVal serves only as an error flag here; the response body is written to a file and
            // is never stored in it.
            HttpAsyncResult retVal = new HttpAsyncResult();
            
            try
            {
                await Task.Run(() =>
                {
                    ManualResetEvent allDone = new ManualResetEvent(false);
                    // The request is created inside Task.Run, so an invalid uri faults that task
                    // and lands in the outer catch, which returns null instead of faulting the
                    // returned task.
                    HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(uri);
                    httpRequest.Method = "GET";
                    httpRequest.Headers["Authorization"] = uri;

                    httpRequest.BeginGetResponse((r) =>
                    {
                        HttpWebResponse httpResponse = null;
                        try
                        {
                            httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(r);
                            using (Stream stream = httpResponse.GetResponseStream())
                            {
                                // Files go to the per-user store of this assembly. The Image
                                // folder is created on the first download and reused afterwards.
                                IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForAssembly();
                                if (!userStore.DirectoryExists("Image"))
                                {
                                    userStore.CreateDirectory("Image");
                                }

                                // FileMode.Create overwrites any earlier image with the same
                                // releaseID. For example, releaseID "42" is stored as \Image\42.jpg.
                                // The file stream is closed even when the copy fails midway.
                                using (IsolatedStorageFileStream isolatedStream = new IsolatedStorageFileStream(String.Format("\\Image\\" + releaseID + ".jpg"), FileMode.Create, userStore))
                                {
                                    stream.CopyTo(isolatedStream);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A download or storage failure is logged and makes the method
                            // return null, so a non-null result means the file was written.
                            LogManager.Instance.Log("HttpGetFileAsync - " + ex.Message);
                            retVal.IsError = true;
                        }
                        allDone.Set();
                    }, httpRequest);//비동기 호출 Async

                    allDone.WaitOne();

                });

                return retVal.IsError ? null : releaseID;

            }
            catch (Exception)
            {
                // null also comes back when the Task itself fails.
                return null;
            }
        }

    }
}
