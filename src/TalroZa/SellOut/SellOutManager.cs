/*
 * Registers the device with a remote registry once and afterwards sends heartbeats on a schedule
 * the server returns. TryAddDevice is the entry point. It checks the Windows setup, EULA or
 * update-install, and do-not-retry gates, honours a stored retry time, then either re-arms the
 * heartbeat schedule or calls AddDevice up to four times. AddDevice serializes the device data to
 * XML, signs it and sends it. GetResponsePostAsync parses the reply: on success it stores the next
 * heartbeat time, and on error it turns the code into a retry time, a do-not-retry flag or a wait
 * for a network availability change. StartHeartBeat and StartRetry read the stored times and
 * either call TryAddDevice at once or arm one-shot timers, and each of these paths leads back into
 * TryAddDevice.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;
using System.Xml.Serialization;
using LogManagerNameSpace;
using Microsoft.Win32;
using QuavilorSystemManager;

namespace TalroZa.SellOut
{
    /// <summary>
    /// Drives one-time registration and the heartbeat schedule. Its state lives in HKLM
    /// Software\Quavilor\QuavilorSettings as IsAdded, DoNotRetry, HeartBeat and Retry, so it
    /// survives restarts.
    /// </summary>
    public class SellOutManager
    {
        /// <summary>
        /// Backs Instance: it is created on the first read of Instance and returned on every later
        /// read, so state such as Access_Token is shared by every caller that goes through
        /// Instance.
        /// </summary>
        private static SellOutManager _instance;
        public static SellOutManager Instance
        {
            get
            {
                if (_instance == null) { _instance = new SellOutManager(); }
                return _instance;
            }
        }

        /// <summary>
        /// Put into the Authorization header and the signature only when non-empty. AddDevice
        /// clears it right after building the header, and a successful reply clears it again, so a
        /// token goes out with a single request.
        /// </summary>
        public string Access_Token = "";

        /// <summary>
        /// Declared async void, so callers cannot await it or see its outcome; it returns to them
        /// at the first await in the loop and the rest runs later. Every exception in its own body
        /// is caught and logged here. The gates run in a fixed order: setup, EULA and do-not-retry
        /// checks stop it outright, a future retry time hands off to StartRetry, and an existing
        /// registration goes straight to StartHeartBeat unless this call is itself a heartbeat.
        /// </summary>
        public async void TryAddDevice(bool isHeartBeat = false)
        {
            try
            {
                LogManager.Instance.Log("SellOutManager - TryAddDevice ++++++++++++++++++++++++++ Start - isHeartBeat = " + isHeartBeat.ToString());
                if (IsOOBEFinished() == false) { LogManager.Instance.Log("SellOutManager - TryAddDevice - IsOOBEFinished = false"); return; }
                if (IsEulaExist() == false) { LogManager.Instance.Log("SellOutManager - TryAddDevice - IsEulaExist = false"); return; }

                // Tab Pro S 는 Eula 창이 없고, Quavilor Update Install 체크
                if (FunctionManager.Instance.productName.Contains("Galaxy TabPro S"))
                {
                    if (IsQuavilorUpdateInstalled() == false) { LogManager.Instance.Log("SellOutManager - TryAddDevice - IsQuavilorUpdateInstalled = false"); return; }
                }
                else
                {
                    if (IsEulaAgree() == false) { LogManager.Instance.Log("SellOutManager - TryAddDevice - IsEulaAgree = false"); return; }
                }

                // Any stored DoNotRetry other than -1 ends every later call here, heartbeats
                // included, for as long as that registry value stays set.
                if (IsDoNotRetry() == true) { LogManager.Instance.Log("SellOutManager - TryAddDevice - IsDoNotRetry = true"); return; }

                // GetRetry returns a 1970 value when no retry time is stored, which is always in
                // the past, so the check below only stops the call while a server-given retry time
                // is still ahead.
                DateTime retry = GetRetry();
                if (retry > DateTime.UtcNow)
                {
                    LogManager.Instance.Log("SellOutManager - TryAddDevice - RetryDate = " + retry.ToString("yyyyMMddHHmm"));
                    StartRetry(); return;
                }

                // A heartbeat call passes this check so that AddDevice sends the heartbeat PUT; a
                // plain call on a device already recorded as added only re-arms the heartbeat
                // schedule and sends nothing.
                if (isHeartBeat == false && IsAdded() == true) { LogManager.Instance.Log("SellOutManager - TryAddDevice - Already Added"); StartHeartBeat(); return; }

                if (NetworkInterface.GetIsNetworkAvailable() == false)
                {
                    LogManager.Instance.Log("SellOutManager - TryAddDevice - GetIsNetworkAvailable - false");
                    NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
                    return;
                }

                // Up to four sends. A null response (no unique number, do-not-retry, or an error
                // already handled by GetResponsePostAsync) stops at once, "0" records the device
                // as added, and "8002" stops. "AUTH_2001" goes round again, as does any code
                // without its own branch, such as "7004" or "9000". Example: three "7004" replies
                // followed by "0" give one SetAdded and then StartHeartBeat.
                Response response = null;
                for (int i = 0; i < 4; i++)
                {
                    response = await AddDevice(null, isHeartBeat);
                    if (response == null) { LogManager.Instance.Log("SellOutManager - TryAddDevice - response == null"); break; }
                    // SetAdded also runs after a successful heartbeat, rewriting IsAdded with the
                    // current date and the same device hash.
                    if (response != null && response.resultCode == "0") { SetAdded(); LogManager.Instance.Log("SellOutManager - TryAddDevice --------------------------------- Success"); break; }
                    if (response != null && response.resultCode == "AUTH_2001") continue;
                    if (response != null && response.resultCode == "8002") break;
                }

                // Only the last response decides what follows. Any other code, such as "7004"
                // after four tries, leaves no timer or subscription, so nothing more happens until
                // TryAddDevice is called again.
                if (response != null && response.resultCode == "0")
                {
                    // StartHeartBeat reads the HeartBeat value that GetResponsePostAsync stored
                    // before returning "0", so it either sends at once or arms a timer for that
                    // time.
                    StartHeartBeat();
                }
                else if (response != null && response.resultCode == "AUTH_2001")
                {
                    // After four expired-token replies, the next attempt waits for a network
                    // availability change rather than a timer.
                    NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
                }
                else if (response != null && response.resultCode == "8002")
                {
                    LogManager.Instance.Log("SellOutManager - TryAddDevice ------------------------- Failed");
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - TryAddDevice ---------------------- ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Only a change to available acts. It unsubscribes first so later changes do not call in
        /// again, then restarts TryAddDevice as a non-heartbeat call, which resumes the heartbeat
        /// schedule if the device is already added.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                LogManager.Instance.Log("SellOutManager - NetworkChange_NetworkAvailabilityChanged - IsAvailable = true");
                // A new delegate for the same method on the same object compares equal, so this
                // removes one earlier subscription.
                NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
                TryAddDevice();
            }
        }

        /// <summary>
        /// True only when Windows setup reports ImageState as IMAGE_STATE_COMPLETE. A missing key
        /// or value gives false, and a value that is not a string fails the cast, is logged and
        /// also gives false.
        /// </summary>
        private bool IsOOBEFinished()
        {
            try
            {
                RegistryKey setupState = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State");
                if (setupState != null)
                {
                    object imageState = setupState.GetValue("ImageState");
                    if (imageState != null)
                    {
                        string value = (string)imageState;
                        LogManager.Instance.Log("SellOutManager - IsOOBEFinished - ImageState = " + value);
                        if (value == "IMAGE_STATE_COMPLETE") { return true; }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - IsOOBEFinished - ex = " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Any nonzero EULAAgree counts as agreed. If the read or the int cast throws, the
        /// exception is logged and the result stays false.
        /// </summary>
        private bool IsEulaAgree()
        {
            bool isEulaAgree = false;
            try
            {
                int EulaAgree = (int)RegistryHelper.GetValue(RegistryHive.LocalMachine, "EULAAgree", @"Software\Quavilor\QuavilorSettings");

                // EULAAgree = 0 -> not agree
                // EULAAgree = 1 -> already agree
                if (EulaAgree == 0) { isEulaAgree = false; } else { isEulaAgree = true; }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - IsEulaAgree - ex = " + ex.Message);
            }
            return isEulaAgree;
        }

        /// <summary>
        /// Only checks that a non-empty EULA string is stored; its content is not examined. A
        /// failed read is logged and counts as absent.
        /// </summary>
        private bool IsEulaExist()
        {
            bool result = false;
            try
            {
                string eulaFile = RegistryHelper.GetStringValue(RegistryHive.LocalMachine, "EULA", @"Software\Quavilor\QuavilorSettings");
                if (string.IsNullOrEmpty(eulaFile) == false) { result = true; }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - IsEulaExist - ex = " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Looks in the 32-bit view first and then the 64-bit view of the uninstall list; a match
        /// in either view is enough.
        /// </summary>
        private bool IsQuavilorUpdateInstalled()
        {
            if (IsQuavilorUpdateInstalledFromRegistry(RegistryView.Registry32) == true) { return true; }
            if (IsQuavilorUpdateInstalledFromRegistry(RegistryView.Registry64) == true) { return true; }
            return false;
        }

        /// <summary>
        /// Scans every uninstall subkey for an exact DisplayName match with either of the two
        /// names. Nothing here catches exceptions, so a failure to open the keys or a non-string
        /// DisplayName reaches TryAddDevice's catch, which logs it and ends that attempt.
        /// </summary>
        private bool IsQuavilorUpdateInstalledFromRegistry(RegistryView registryView)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // 32bit or 64bit  -  x86 or x64
                foreach (string subKeyName in baseKey.GetSubKeyNames())
                {
                    using (RegistryKey subKey = baseKey.OpenSubKey(subKeyName))
                    {
                        // An entry without DisplayName yields null, which fails both comparisons
                        // and moves on to the next subkey.
                        string displayName = (string)subKey.GetValue("DisplayName");
                        if (displayName == "Quavilor Update" || displayName == "三星升级管家")
                        {
                            LogManager.Instance.Log("SellOutManager - IsQuavilorUpdateInstalledFromRegistry - Installed");
                            return true;
                        }
                    }

                } // subKeyName
            } // baseKey            
            return false;
        }

        /// <summary>
        /// IsAdded holds yyyyMMdd_&lt;hash&gt;, as written by SetAdded. Only the second
        /// underscore-separated part is compared, against the hash of the current device's unique
        /// number. A value stored for different device data, an empty value or one without an
        /// underscore reads as not added.
        /// </summary>
        private bool IsAdded()
        {
            bool result = false;
            try
            {
                string resultValue = RegistryHelper.GetStringValue(RegistryHive.LocalMachine, "IsAdded", @"Software\Quavilor\QuavilorSettings");
                if (string.IsNullOrEmpty(resultValue) == false)
                {
                    LogManager.Instance.Log("SellOutManager - IsAdded - resultValue = " + resultValue);

                    string[] values = resultValue.Split('_');
                    if (values.Length > 1)
                    {
                        // The hash text must match exactly what SetAdded wrote. If GetHashCode
                        // gives a different number for the same device number, the device reads as
                        // not added and registration is sent again.
                        if (values[1] == SellOutData.Instance.GetDeviceUniqueNumber().GetHashCode().ToString())
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - IsAdded - ex = " + ex.Message);
            }
            return result;
        }

        private void SetAdded()
        {
            try
            {
                // The date part is local time and serves only as a record; IsAdded ignores it and
                // reads just the hash after the underscore.
                string value = DateTime.Now.ToString("yyyyMMdd") + "_" + SellOutData.Instance.GetDeviceUniqueNumber().GetHashCode();
                RegistryHelper.SetValue(RegistryHive.LocalMachine, "IsAdded", value, RegistryValueKind.String, @"Software\Quavilor\QuavilorSettings");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - SetAdded - ex = " + ex.Message);
            }
        }

        /// <summary>
        /// A stored -1 lets attempts go on; every other integer, including 0 and the 1 that
        /// SetDoNotRetry writes, blocks them. If the read or the int cast throws, it is logged and
        /// the result stays false, so attempts continue.
        /// </summary>
        private bool IsDoNotRetry()
        {
            bool result = false;
            try
            {
                int DoNotRetry = (int)RegistryHelper.GetValue(RegistryHive.LocalMachine, "DoNotRetry", @"Software\Quavilor\QuavilorSettings");

                if (DoNotRetry != -1) { result = true; }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - IsDoNotRetry - ex = " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Sets the flag that IsDoNotRetry reads. While it stays set, TryAddDevice stops before any
        /// send on every call.
        /// </summary>
        private void SetDoNotRetry()
        {
            try
            {
                LogManager.Instance.Log("SellOutManager - SetDoNotRetry");
                RegistryHelper.SetValue(RegistryHive.LocalMachine, "DoNotRetry", 1, RegistryValueKind.DWord, @"Software\Quavilor\QuavilorSettings");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - SetDoNotRetry - ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the stored next heartbeat time as UTC. It returns a 1970 value when the string
        /// is empty, below the threshold or unparsable (logged), and StartHeartBeat treats year
        /// 1970 as nothing scheduled.
        /// </summary>
        private DateTime GetHeartBeat()
        {
            DateTime result = new DateTime(1970, 1, 1);
            try
            {
                string resultValue = RegistryHelper.GetStringValue(RegistryHive.LocalMachine, "HeartBeat", @"Software\Quavilor\QuavilorSettings");
                if (string.IsNullOrEmpty(resultValue)) { return result; }

                // 20160101 0000
                if (long.Parse(resultValue) > 201600000000)
                {
                    result = DateTime.ParseExact(resultValue, "yyyyMMddHHmm", CultureInfo.InvariantCulture);
                    // ParseExact without style flags yields an Unspecified kind. Marking it UTC
                    // matches how the stored value was built and lets it compare directly with
                    // DateTime.UtcNow.
                    result = DateTime.SpecifyKind(result, DateTimeKind.Utc);
                }

                LogManager.Instance.Log("SellOutManager - GetHeartBeat - " + result.ToString());
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - GetHeartBeat - ex = " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Expects a UTC time, as GetResponsePostAsync passes. The minute-precision format drops
        /// seconds, so the stored time can be up to a minute earlier than the one given.
        /// </summary>
        private void SetHeartBeat(DateTime time)
        {
            try
            {
                LogManager.Instance.Log("SellOutManager - SetHeartBeat - " + time.ToString());

                // UTC Time
                string result = time.ToString("yyyyMMddHHmm");
                RegistryHelper.SetValue(RegistryHive.LocalMachine, "HeartBeat", result, RegistryValueKind.String, @"Software\Quavilor\QuavilorSettings");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - SetHeartBeat - ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Sends nothing when no usable time is stored, so it depends on GetResponsePostAsync
        /// having written HeartBeat on an earlier success. A time already past sends a heartbeat
        /// now; a later one arms a one-shot timer.
        /// </summary>
        private void StartHeartBeat()
        {
            try
            {
                DateTime heartBeat = GetHeartBeat();
                if (heartBeat.Year == 1970) { LogManager.Instance.Log("SellOutManager - StartHeartBeat - Wrong Date - " + heartBeat.ToString()); return; }

                if (DateTime.UtcNow > heartBeat)
                {
                    LogManager.Instance.Log("SellOutManager - StartHeartBeat - Now Start - " + heartBeat.ToString());
                    TryAddDevice(true);
                }
                else
                {
                    // Example: a heartbeat 30 days ahead first gives a timer of int.MaxValue ms,
                    // about 24.8 days. When it fires, HeartBeatTimer_Elapsed calls back here, and
                    // the remaining 5.2 days or so fit in a single timer.
                    TimeSpan timeSpan = heartBeat - DateTime.UtcNow;

                    // System.Timers.Timer accepts an interval above 0 and up to Int32.MaxValue
                    // milliseconds, about 24.8 days. A longer wait is taken in steps of that size:
                    // HeartBeatTimer_Elapsed comes back here and sends once the time is due.
                    Timer timer = new Timer(Math.Min(timeSpan.TotalMilliseconds, int.MaxValue));
                    timer.AutoReset = false;
                    timer.Elapsed += new ElapsedEventHandler(HeartBeatTimer_Elapsed);
                    // With no SynchronizingObject, Elapsed is raised on a thread-pool thread, so
                    // the follow-up StartHeartBeat and TryAddDevice run there.
                    timer.Start();
                    LogManager.Instance.Log("SellOutManager - StartHeartBeat - Timer - " + string.Format("{0:c}", timeSpan));
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - StartHeartBeat - ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Rechecks through StartHeartBeat rather than sending directly. That covers both a capped
        /// step of a long wait and a time moved by a later reply.
        /// </summary>
        private void HeartBeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                LogManager.Instance.Log("SellOutManager - HeartBeatTimer_Elapsed");
                Timer timer = sender as Timer;
                timer.Stop();
                StartHeartBeat();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - HeartBeatTimer_Elapsed - ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the UTC time after which TryAddDevice may send again; the format keeps minutes
        /// only.
        /// </summary>
        private void SetRetry(DateTime time)
        {
            try
            {
                LogManager.Instance.Log("SellOutManager - SetRetry - date = " + time.ToString());

                // UTC Time
                string result = time.ToString("yyyyMMddHHmm");
                RegistryHelper.SetValue(RegistryHive.LocalMachine, "Retry", result, RegistryValueKind.String, @"Software\Quavilor\QuavilorSettings");
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - SetRetry - ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Same parsing and fallbacks as GetHeartBeat, but the 1970 default is already UTC, so
        /// TryAddDevice's comparison with DateTime.UtcNow treats an absent value as long past.
        /// </summary>
        private DateTime GetRetry()
        {
            DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            try
            {
                string resultValue = RegistryHelper.GetStringValue(RegistryHive.LocalMachine, "Retry", @"Software\Quavilor\QuavilorSettings");
                if (string.IsNullOrEmpty(resultValue)) { return result; }

                // 20160101 0000
                if (long.Parse(resultValue) > 201600000000)
                {
                    result = DateTime.ParseExact(resultValue, "yyyyMMddHHmm", CultureInfo.InvariantCulture);
                    result = DateTime.SpecifyKind(result, DateTimeKind.Utc);
                }

                LogManager.Instance.Log("SellOutManager - GetRetry - " + result.ToString());
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - GetRetry - ex = " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Called from TryAddDevice while the stored retry time is still ahead, and from
        /// GetResponsePostAsync right after SetRetry. It either restarts TryAddDevice at once or
        /// waits until that time.
        /// </summary>
        private void StartRetry()
        {
            try
            {
                DateTime retry = GetRetry();
                // A missing or unusable Retry value arms nothing.
                if (retry.Year == 1970) { LogManager.Instance.Log("SellOutManager - StartRetry - Wrong Date - " + retry.ToString()); return; }

                if (DateTime.UtcNow > retry)
                {
                    LogManager.Instance.Log("SellOutManager - StartRetry - Now Start - " + retry.ToString());
                    TryAddDevice();
                }
                else
                {
                    TimeSpan timeSpan = retry - DateTime.UtcNow;

                    // timer가 setting값보다 빨리 실행되면, 설정한 시간 보다 1초 늦게 수정
                    Timer timer = new Timer(timeSpan.TotalMilliseconds + 1000);
                    timer.AutoReset = false;
                    timer.Elapsed += new ElapsedEventHandler(RetryTimer_Elapsed);
                    timer.Start();
                    LogManager.Instance.Log("SellOutManager - StartRetry - Timer - " + string.Format("{0:c}", timeSpan));
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - StartRetry - ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Restarts as a non-heartbeat call, so every gate runs again and a device already added
        /// goes on to StartHeartBeat.
        /// </summary>
        private void RetryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                LogManager.Instance.Log("SellOutManager - RetryTimer_Elapsed");
                Timer timer = sender as Timer;
                timer.Stop();
                TryAddDevice();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - RetryTimer_Elapsed - ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Builds and sends one signed XML request: a POST to the add path, or a PUT to the
        /// heartbeat path when isHeartBeat is set. It returns null when the device data has no
        /// unique number, "9000" if building or writing the request throws, and otherwise whatever
        /// GetResponsePostAsync makes of the reply.
        /// </summary>
        public async Task<Response> AddDevice(SellOutParam param, bool isHeartBeat = false)
        {
            try
            {
                LogManager.Instance.Log("SellOutManager - AddDevice - Start - isHeartBeat = " + isHeartBeat.ToString());

                DeviceVO deviceVO = SellOutData.Instance.GetSellOutData();
                // The unique number is both the consumer_id in the header and an input to the
                // signature, so nothing is sent without it; TryAddDevice stops its loop on this
                // null.
                if (string.IsNullOrEmpty(deviceVO.uniqueNumber)) return null;

                #region parameter setting

                string requestBody = "";
                string requestUrl = "";
                if (isHeartBeat == false) requestUrl = SellOutInfo.addDeviceUrl;
                else requestUrl = SellOutInfo.deviceHeartBeatUrl;

                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(SellOutInfo.serverUrl + requestUrl);
                if (isHeartBeat == false) httpRequest.Method = "POST";
                else httpRequest.Method = "PUT";
                httpRequest.Accept = "application/xml";
                httpRequest.ContentType = "application/xml";

                // If the server asks for authentication, the credentials of the current Windows
                // user are offered.
                httpRequest.UseDefaultCredentials = true;
                httpRequest.Credentials = CredentialCache.DefaultCredentials;

                // The root is named deviceVO, and the empty namespace mapping below drops the
                // default xsi and xsd declarations, so the body is just the element and its
                // fields.
                XmlRootAttribute xRoot = new XmlRootAttribute();
                xRoot.ElementName = "deviceVO";
                xRoot.IsNullable = false;
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(DeviceVO), xRoot);

                using (StringWriter textWriter = new StringWriter())
                {
                    // Leaving out the XML declaration keeps the StringWriter's UTF-16 encoding
                    // name out of a body that is sent as UTF-8 bytes.
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, new XmlWriterSettings { Encoding = Encoding.UTF8, OmitXmlDeclaration = true, Indent = true }))
                    {
                        xmlSerializer.Serialize(xmlWriter, deviceVO, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
                        requestBody = textWriter.ToString();
                    }
                }

                // Request Head
                // The header is set before the body is written, since a request's headers cannot
                // change once its stream is open.
                string signature = SellOutSecuUtil.GetSignature(SellOutInfo.serverId, SellOutInfo.serverSecret, deviceVO.uniqueNumber, requestUrl, requestBody, Access_Token);
                // The signature above covers the path without the host, the exact body written
                // below, and the token. The body must not change after signing. The header
                // includes access_token only when the token is non-empty.
                if (string.IsNullOrEmpty(Access_Token))
                {
                    httpRequest.Headers[HttpRequestHeader.Authorization] = $"consumer_id=\"{deviceVO.uniqueNumber}\", signature=\"{signature}\"";
                }
                else
                {
                    httpRequest.Headers[HttpRequestHeader.Authorization] = $"consumer_id=\"{deviceVO.uniqueNumber}\", access_token=\"{Access_Token}\", signature=\"{signature}\"";
                }
                // Cleared as soon as it is in the header, so the token goes out with this one
                // request even if the request later fails.
                Access_Token = "";

                // Request Body
                byte[] byteRequest = Encoding.UTF8.GetBytes(requestBody);
                // Writing and disposing the stream completes the body before GetResponsePostAsync
                // waits for the reply.
                using (Stream stream = httpRequest.GetRequestStream())
                {
                    stream.Write(byteRequest, 0, byteRequest.Length);
                }

                #endregion

                // GetResponsePostAsync catches its own exceptions and returns "7004", so the
                // "9000" below comes only from building or writing the request.
                return await GetResponsePostAsync(httpRequest, null);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("SellOutManager - AddDevice - ex = " + ex.Message);
                return MakeUnknownError();
            }
        }

        /// <summary>
        /// Turns the HTTP outcome into a Response for TryAddDevice's loop. Success gives "0" after
        /// storing the next heartbeat time, and an expired token gives "AUTH_2001". An error
        /// already handled here (stored retry, do-not-retry or a network-change wait) gives null,
        /// other error replies give "8002", and anything that throws, XML or number parsing
        /// included, gives "7004".
        /// </summary>
        private async Task<Response> GetResponsePostAsync(WebRequest httpRequest, string szBody)
        {
            try
            {
                HttpAsyncResult result = await AsyncHelper.Instance.HttpPostAsync(httpRequest, szBody);
                if (result.IsError == false)
                {
                    LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - Success");

                    // Any non-error reply is read as a deviceHeartbeatConfVO; a body that does not
                    // fit throws and becomes "7004", with no heartbeat time stored.
                    XmlRootAttribute xRoot = new XmlRootAttribute();
                    xRoot.ElementName = "deviceHeartbeatConfVO";
                    xRoot.IsNullable = false;
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(DeviceHeartbeatConfVO), xRoot);
                    XmlReader xmlReader = XmlReader.Create(new StringReader(result.szResponse));
                    DeviceHeartbeatConfVO deviceHeartbeatConfVO = xmlSerializer.Deserialize(xmlReader) as DeviceHeartbeatConfVO;

                    LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - Cycle = " + deviceHeartbeatConfVO.cycle);
                    if (deviceHeartbeatConfVO.timeRangeFrom != null)
                    {
                        LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - timeRangeFrom = " + deviceHeartbeatConfVO.timeRangeFrom);
                        string[] timeRangeFrom = deviceHeartbeatConfVO.timeRangeFrom.Split(':');
                        int hourRangeFrom = int.Parse(timeRangeFrom[0]);
                        int minuteRangeFrom = int.Parse(timeRangeFrom[1]);

                        // Example with cycle "7", timeRangeFrom "02:30" and the current time 15:45
                        // UTC: adding 7 days keeps 15:45, then 2 − 15 = −13 hours and 30 − 45 =
                        // −15 minutes give 02:30 seven days on. Seconds are left as they were.
                        DateTime nextTime = DateTime.UtcNow;
                        nextTime = nextTime.AddDays(int.Parse(deviceHeartbeatConfVO.cycle));
                        nextTime = nextTime.AddHours(hourRangeFrom - nextTime.Hour);
                        nextTime = nextTime.AddMinutes(minuteRangeFrom - nextTime.Minute);

                        // The seed is the current millisecond, 0 to 999; the random offset places
                        // the send somewhere inside the window instead of at its start.
                        Random random = new Random(DateTime.UtcNow.Millisecond);
                        if (deviceHeartbeatConfVO.timeRangeTo != null)
                        {
                            LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - timeRangeTo = " + deviceHeartbeatConfVO.timeRangeTo);
                            string[] timeRangeTo = deviceHeartbeatConfVO.timeRangeTo.Split(':');
                            // Window length in minutes. Continuing the example with timeRangeTo
                            // "04:00": 4 − 2 = 2 hours and 0 − 30 = −30 minutes give 2 × 60 − 30 =
                            // 90, and Next(0, 90) adds 0 to 89 minutes, so the send falls between
                            // 02:30 and 03:59. An end earlier than the start gives a negative
                            // bound, Next throws and the reply becomes "7004"; equal times add 0.
                            int hourRangeTo = int.Parse(timeRangeTo[0]) - hourRangeFrom;
                            int minuteRangeTo = int.Parse(timeRangeTo[1]) - minuteRangeFrom;
                            minuteRangeTo += hourRangeTo * 60;
                            int randomValue = random.Next(0, minuteRangeTo);
                            LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - randomValue = " + randomValue + " (0~" + minuteRangeTo + ")");
                            nextTime = nextTime.AddMinutes(randomValue);
                        }
                        else
                        {
                            LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - timeRangeTo == null");
                            // Without an end time the window is one hour, 0 to 59 minutes after
                            // the start time.
                            int randomValue = random.Next(0, 60);
                            LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - randomValue2 = " + randomValue + " (0~60)");
                            nextTime = nextTime.AddMinutes(randomValue);
                        }
                        // Stored before "0" is returned so that the StartHeartBeat call in
                        // TryAddDevice finds the new time.
                        SetHeartBeat(nextTime);
                    }
                    else
                    {
                        LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - timeRangeFrom == null");
                        // Without a start time, the next heartbeat is exactly cycle days from now,
                        // cut to the minute once stored.
                        DateTime nextTime = DateTime.UtcNow;
                        nextTime = nextTime.AddDays(int.Parse(deviceHeartbeatConfVO.cycle));

                        SetHeartBeat(nextTime);
                    }

                    Response response = new Response();
                    response.resultCode = "0";
                    Access_Token = "";
                    return response;
                }
                else
                {
                    LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - Error - szResponse = " + result.szResponse);
                    Response response = new Response();

                    // Only a body containing the text errorVO is parsed for an error code. Any
                    // other error, or an errorVO whose code gets no branch below, falls through to
                    // "8002".
                    if (result.szResponse.Contains("errorVO"))
                    {
                        XmlRootAttribute xRoot = new XmlRootAttribute();
                        xRoot.ElementName = "errorVO";
                        xRoot.IsNullable = false;
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(ErrorVO), xRoot);
                        XmlReader xmlReader = XmlReader.Create(new StringReader(result.szResponse));
                        ErrorVO errorVO = xmlSerializer.Deserialize(xmlReader) as ErrorVO;

                        // retryPeriod "-1" is checked before the code, so with any code it means a
                        // lasting stop: SetDoNotRetry, then null, which ends TryAddDevice's loop.
                        if (errorVO != null && string.IsNullOrEmpty(errorVO.retryPeriod) == false)
                        {
                            if (errorVO.retryPeriod == "-1")
                            {
                                LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - retryPeriod = -1");
                                SetDoNotRetry();
                                return null;
                            }
                        }

                        if (errorVO != null && string.IsNullOrEmpty(errorVO.code) == false)
                        {
                            LogManager.Instance.Log("SellOutManager - GetResponsePostAsync - Error Code = " + errorVO.code);

                            // TryAddDevice sends again on this code, up to its four tries, and
                            // then waits for a network change.
                            if (errorVO.code == "AUTH_2001")
                            {
                                // expired token
                                response.resultCode = "AUTH_2001";
                            }
                            else if (errorVO.code == "AUTH_2002")
                            {
                                // 발급받은 토큰의 application_id와 전달받은 application_id : 값비교 실패
                                SetDoNotRetry();
                                return null;
                            }
                            else if (errorVO.code == "AUTH_1100" || errorVO.code == "AUTH_1101" || errorVO.code == "AUTH_2000" || errorVO.code == "AUTH_2100" || errorVO.code == "AUTH_5000" || errorVO.code == "AUTH_5001")
                            {
                                // AUTH_1100 - Invalid device_id value
                                // AUTH_1101 - Invalid device_id type
                                // AUTH_2000 - Invalid access_token
                                // AUTH_2100 - Not found consumer_id data
                                // AUTH_5000 - Internal service error
                                // AUTH_5001 - Request timeout!
                                NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
                                // Null ends TryAddDevice's loop. With the subscription above, the
                                // next attempt runs only when a network availability change
                                // reports the network as available.
                                return null;
                            }
                            else if (errorVO.code == "DIR_1100" || errorVO.code == "DIR_1101")
                            {
                                // DIR_1100 - Bad request.
                                // DIR_1101 - A retry is required due to access restrictions from other regions.

                                if (string.IsNullOrEmpty(errorVO.retryPeriod))
                                {
                                    NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
                                }
                                else
                                {
                                    // retryPeriod is read as whole hours. Example: "6" stores a
                                    // retry six hours from now in UTC, and StartRetry arms a timer
                                    // of about six hours plus one second; until then, calls to
                                    // TryAddDevice hand off to StartRetry. A non-integer value
                                    // makes int.Parse throw, and the reply becomes "7004".
                                    DateTime retryTime = DateTime.UtcNow.AddHours(int.Parse(errorVO.retryPeriod));
                                    SetRetry(retryTime);
                                    StartRetry();
                                }
                                return null;
                            }
                            else if (errorVO.code == "DIR_1000" || errorVO.code == "DIR_5000" || errorVO.code == "DIR_5001" || errorVO.code == "DIR_5500")
                            {
                                // DIR_1000 - The server is temporarilt unavailable due to maintenance.
                                // DIR_5000 - Internal service error.
                                // DIR_5001 - Request timeout.
                                // DIR_5500 - Parsing error.
                                NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
                                // As with the AUTH codes above, the next attempt waits for a
                                // network availability change, not a timer.
                                return null;
                            }
                        }


                    } // if (result.szResponse.Contains("errorVO"))

                    // Keeps "AUTH_2001" when it was set above; every other unhandled error becomes
                    // "8002", on which TryAddDevice stops and logs a failure.
                    if (string.IsNullOrEmpty(response.resultCode))
                        response.resultCode = "8002";
                    if (result.ErrorMessage == "WebException")
                        response.resultMessage = "WebException";
                    else
                        response.resultMessage = result.ErrorMessage;

                    // The branches below only log; the same response is returned in every case.
                    if (string.IsNullOrEmpty(result.szResponse))
                    {
                        LogManager.Instance.Log("GetResponsePostAsync - " + response.resultCode + " - " + response.resultMessage);
                        if (result.ErrorMessage == "The remote server returned an error: NotFound.")
                        {
                            LogManager.Instance.Log("The remote server returned an error: NotFound.");
                        }
                        else if (result.ErrorMessage == WebExceptionStatus.RequestCanceled.ToString())
                        {
                            LogManager.Instance.Log("GetResponsePostAsync - " + response.resultCode + " - " + response.resultMessage);
                        }
                        else
                        {
                            LogManager.Instance.Log("GetResponsePostAsync - result.ErrorMessage == else");
                        }
                    }
                    return response;
                }
            }
            catch (WebException ex)
            {
                // Both catches return "7004", which has no branch in TryAddDevice, so its loop
                // sends again within the four tries.
                LogManager.Instance.Log("GetResponsePostAsync - WebException = " + ex.Message);
                Response response = new Response();
                response.resultCode = "7004";
                response.resultMessage = ex.Message;

                LogManager.Instance.Log("GetResponsePostAsync - " + response.resultCode + " - " + response.resultMessage);
                return response;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("GetResponsePostAsync - Exception = " + ex.Message);
                Response response = new Response();
                response.resultCode = "7004";
                response.resultMessage = ex.Message;

                LogManager.Instance.Log("GetResponsePostAsync - " + response.resultCode + " - " + response.resultMessage);
                return response;
            }
        }

        /// <summary>
        /// "9000" is returned only from AddDevice's catch; TryAddDevice treats it like any unlisted
        /// code and tries again within its four attempts.
        /// </summary>
        private Response MakeUnknownError()
        {
            return new Response { resultCode = "9000", resultMessage = "Unknown Error" };
        }
    }
}
