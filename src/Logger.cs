/*
 * Collects the Unity log messages received while enabled into an in-memory list and per-type
 * lists. It can write them to six text files or the clipboard, and it mails reports with device
 * details and those files over SMTP. Unity's logMessageReceived feeds HandleUnityMessages, which
 * formats each entry and passes it to AddMessage; errors, asserts and exceptions are also sent to
 * analytics and saved to disk. SendReport runs one asynchronous send at a time and queues later
 * calls. The completion handler only records the outcome under a lock, and Update passes it to the
 * caller's callback on the main thread before starting the next queued report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using System.IO;


    public class Logger : SingletonMonoBehaviour<Logger>
    {
        /// <summary>
        /// Inspector entry that pairs a sender mailbox with the report source and server it serves.
        /// SendReport uses the first entry that matches both.
        /// </summary>
        [Serializable]
        public class SenderInfo
        {
            public string mail;
            public SendReportSource source;
            public SendReportServer server;    
        }

        /// <summary>
        /// Values 0 to 4 line up with Unity's LogType (Error, Assert, Warning, Log, Exception), so
        /// a LogType casts straight to the file it belongs in. Common, one past the last, collects
        /// every message.
        /// </summary>
        private enum FileType
        {       
            Error = 0,      
            Assert = 1,
            Warning = 2,
            Log = 3,
            Exception = 4,
            Common = Exception + 1,
        }

        /// <summary>
        /// Written by the SMTP completion handler and read by Update, both under locker. None means
        /// the current send has not finished yet.
        /// </summary>
        private enum SendResult
        {
            None = 0,
            Success = 1,
            Fail = 2,
        }

        public string mailHost = "smtp.office365.com";
        public int mailPort = 587;
        public string senderPassword;
        public List<SenderInfo> senders;
        public List<string> targetSupportEmails;
        /// <summary>
        /// Invoked synchronously from AddMessage for each new message, including those from Unity's
        /// log callback.
        /// </summary>
        public Action<LogMessage> onMessageAdded;

        private SmtpClient smtpClient;
        private MailMessage mailMessage;
        /// <summary>
        /// Holds the running send's OnResult and is cleared once Update has invoked it.
        /// </summary>
        private Action<bool, string> OnSendResult;
        private SendResult sendResult;
        private string resultErrorMessage;
        /// <summary>
        /// True while HandleUnityMessages is saving, so a log raised during that save does not
        /// start another save.
        /// </summary>
        private bool isSavingFromHandler;
        /// <summary>
        /// Calls to SendReport made while smtpClient is set wait here as closures. Update starts at
        /// most one of them per frame after the current send ends.
        /// </summary>
        private Queue<Action> waitingReports = new Queue<Action>();
    
        /// <summary>
        /// Filled in Start with one path per FileType. CreateFiles and the report attachments both
        /// read it.
        /// </summary>
        private Dictionary<FileType, string> filePathes = new Dictionary<FileType, string>();
        private List<LogMessage> allMessages = new List<LogMessage>();
        private Dictionary<LogType, List<LogMessage>> typedMessages = new Dictionary<LogType, List<LogMessage>>();
        /// <summary>
        /// Guards sendResult and resultErrorMessage, which the completion handler may set off the
        /// main thread.
        /// </summary>
        private object locker = new object();

        public void AddMessage(LogMessage logMessage)
        {
            allMessages.Add(logMessage);
            if (!typedMessages.ContainsKey(logMessage.type))
            {
                typedMessages.Add(logMessage.type, new List<LogMessage>());
            }
            typedMessages[logMessage.type].Add(logMessage);
           
            if(onMessageAdded != null)
            {
                onMessageAdded(logMessage);
            }
        }

        public LogMessage GetMessage(int index)
        {
            return allMessages[index];
        }

        /// <summary>
        /// Both typed accessors throw KeyNotFoundException if no message of logType has arrived
        /// since the last Clear, because AddMessage creates each per-type list on first use.
        /// </summary>
        public LogMessage GetMessage(LogType logType, int index)
        {
            return typedMessages[logType][index];
        }

        public int GetMessagesCount()
        {
            return allMessages.Count;
        }

        public int GetMessagesCount(LogType logType)
        {
            return typedMessages[logType].Count;
        }

        public void Clear()
        {
            allMessages.Clear();
            // Only the in-memory copies are dropped; files already written to disk are not
            // touched.
            typedMessages.Clear();
        }

        public void CopyToClipboard()
        {
            Dictionary<FileType, string> fileContents = CreateFileContents();          
            // Only the Common text, which holds every message in arrival order, is copied.
            GUIUtility.systemCopyBuffer = fileContents[FileType.Common];
        }

        public void SaveFiles()
        {
            Dictionary<FileType, string> fileContents = CreateFileContents();
            // Each call rebuilds all six texts from allMessages and overwrites the files, so a
            // successful save mirrors the whole in-memory log.
            CreateFiles(fileContents);
        }

        /// <summary>
        /// Builds a mail with device details and optional log attachments and sends it
        /// asynchronously; the result comes back through OnResult from Update, not from this call.
        /// A call made while an earlier send is still running waits until that send has finished.
        /// </summary>
        public void SendReport(string playerNickname, string aboutSender, string report, SendReportContent content, SendReportSource sendReportSource, Action<bool, string> OnResult)
        {          
            // A send is in flight while smtpClient is set, so the call is replayed later with the
            // same arguments instead of starting a parallel send.
            if (smtpClient != null)
            {
                waitingReports.Enqueue(() => SendReport(playerNickname, aboutSender, report, content, sendReportSource, OnResult));
                return;
            }

            OnSendResult = OnResult;

            if (mailMessage != null)
            {
                mailMessage.Dispose();
            }

          
            SendReportServer server = SendReportServer.Undefined;          
            // Every report is tagged Prod here. The value selects the sender entry and appears in
            // the subject.
            server = SendReportServer.Prod;
          
            // Needs an entry whose source and server both match. Otherwise Find returns null and
            // reading mail throws NullReferenceException.
            SenderInfo senderInfo = senders.Find(sndr => sndr.source == sendReportSource && sndr.server == server);
            string senderAddress = senderInfo.mail;

            mailMessage = new MailMessage();
            mailMessage.From = new MailAddress(senderAddress);

            // Every configured support address becomes a recipient of the same message.
            foreach (string targetSupportEmail in targetSupportEmails)
            {
                mailMessage.To.Add(targetSupportEmail);
            }

            // For example, nickname Hero gives "Server:Prod, Source:{source}, Nickname:Hero,
            // Device:{device name}".
            mailMessage.Subject = string.Format("Server:{0}, Source:{1}, Nickname:{2}, Device:{3}", server, sendReportSource, playerNickname, SystemInfo.deviceName);
            // One "name : value" line per SystemInfo property, placed after the player's text in
            // the body.
            StringBuilder info = new StringBuilder();
            info.Append(string.Format("{0} : {1}\n", "deviceModel", SystemInfo.deviceModel));
            info.Append(string.Format("{0} : {1}\n", "deviceName", SystemInfo.deviceName));
            info.Append(string.Format("{0} : {1}\n", "deviceType", SystemInfo.deviceType.ToString()));
            info.Append(string.Format("{0} : {1}\n", "graphicsDeviceID", SystemInfo.graphicsDeviceID));
            info.Append(string.Format("{0} : {1}\n", "graphicsDeviceName", SystemInfo.graphicsDeviceName));
            info.Append(string.Format("{0} : {1}\n", "graphicsDeviceType", SystemInfo.graphicsDeviceType.ToString()));
            info.Append(string.Format("{0} : {1}\n", "graphicsDeviceVendor", SystemInfo.graphicsDeviceVendor));
            info.Append(string.Format("{0} : {1}\n", "graphicsDeviceVendorID", SystemInfo.graphicsDeviceVendorID));
            info.Append(string.Format("{0} : {1}\n", "graphicsDeviceVersion", SystemInfo.graphicsDeviceVersion));
            info.Append(string.Format("{0} : {1}\n", "graphicsMemorySize", SystemInfo.graphicsMemorySize));
            info.Append(string.Format("{0} : {1}\n", "graphicsMultiThreaded", SystemInfo.graphicsMultiThreaded));
            info.Append(string.Format("{0} : {1}\n", "graphicsShaderLevel", SystemInfo.graphicsShaderLevel));
            info.Append(string.Format("{0} : {1}\n", "maxTextureSize", SystemInfo.maxTextureSize));
            info.Append(string.Format("{0} : {1}\n", "npotSupport", SystemInfo.npotSupport.ToString()));
            info.Append(string.Format("{0} : {1}\n", "operatingSystem", SystemInfo.operatingSystem));
            info.Append(string.Format("{0} : {1}\n", "processorCount", SystemInfo.processorCount));
            info.Append(string.Format("{0} : {1}\n", "processorFrequency", SystemInfo.processorFrequency));
            info.Append(string.Format("{0} : {1}\n", "processorType", SystemInfo.processorType));
            info.Append(string.Format("{0} : {1}\n", "supportedRenderTargetCount", SystemInfo.supportedRenderTargetCount));
            info.Append(string.Format("{0} : {1}\n", "supports3DTextures", SystemInfo.supports3DTextures));
            info.Append(string.Format("{0} : {1}\n", "supportsAccelerometer", SystemInfo.supportsAccelerometer));
            info.Append(string.Format("{0} : {1}\n", "supportsComputeShaders", SystemInfo.supportsComputeShaders));
            info.Append(string.Format("{0} : {1}\n", "supportsGyroscope", SystemInfo.supportsGyroscope));
            info.Append(string.Format("{0} : {1}\n", "supportsImageEffects", SystemInfo.supportsImageEffects));
            info.Append(string.Format("{0} : {1}\n", "supportsInstancing", SystemInfo.supportsInstancing));
            info.Append(string.Format("{0} : {1}\n", "supportsLocationService", SystemInfo.supportsLocationService));
            info.Append(string.Format("{0} : {1}\n", "supportsRawShadowDepthSampling", SystemInfo.supportsRawShadowDepthSampling));
            info.Append(string.Format("{0} : {1}\n", "supportsRenderTextures", SystemInfo.supportsRenderTextures));
            info.Append(string.Format("{0} : {1}\n", "supportsRenderToCubemap", SystemInfo.supportsRenderToCubemap));
            info.Append(string.Format("{0} : {1}\n", "supportsShadows", SystemInfo.supportsShadows));
            info.Append(string.Format("{0} : {1}\n", "supportsSparseTextures", SystemInfo.supportsSparseTextures));
            info.Append(string.Format("{0} : {1}\n", "supportsStencil", SystemInfo.supportsStencil));
            info.Append(string.Format("{0} : {1}\n", "supportsVibration", SystemInfo.supportsVibration));
            info.Append(string.Format("{0} : {1}\n", "systemMemorySize", SystemInfo.systemMemorySize));

            // Body layout: the sender description, a blank line, "Text:" followed by the report, a
            // blank line, then the device block.
            mailMessage.Body = string.Format("{0}\n\nText:{1}\n\n{2}", aboutSender, report, info.ToString());

            // CurrentLogs and All write fresh files first so the attachments below hold current
            // messages; AlreadySavedLogs attaches whatever is on disk from the last save.
            if(content == SendReportContent.CurrentLogs || content == SendReportContent.All)
            {
                SaveFiles();
            }

            if (content == SendReportContent.AlreadySavedLogs || content == SendReportContent.CurrentLogs || content == SendReportContent.All)
            {
                // Attaches one file per FileType, six in all, from the paths built in Start.
                foreach (KeyValuePair<FileType, string> kv in filePathes)
                {                  
                    Attachment attachment = new Attachment(kv.Value);
                    mailMessage.Attachments.Add(attachment);
                   
                }
            }
    
            // The client stays in smtpClient until Update sees the result, which is what makes
            // later calls queue.
            smtpClient = new SmtpClient(mailHost);
            smtpClient.Port = mailPort;
            // Signs in with the chosen sender address and the shared senderPassword.
            smtpClient.Credentials = new NetworkCredential(senderAddress, senderPassword);
            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            smtpClient.EnableSsl = true;
     
            // Sets a process-wide callback: any TLS connection checked through ServicePointManager
            // accepts a certificate only when the policy reports no errors.
            ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            
            // Reset before SendAsync so that Update cannot pick up the previous send's outcome.
            sendResult = SendResult.None;
            resultErrorMessage = null;
            // May run off the main thread, so it only records the outcome under the lock. A
            // cancelled send counts as a failure.
            smtpClient.SendCompleted += (sender, e) =>
            {
                bool isCanceled = e.Cancelled;
                bool success = !isCanceled && e.Error == null;
                lock(locker)
                {
                    sendResult = success ? SendResult.Success : SendResult.Fail;
                    resultErrorMessage = e.Error != null ? e.Error.Message : null;
                }
            };
            smtpClient.SendAsync(mailMessage, null);
        }

        /// <summary>
        /// Polls the pending send every frame. The callback, the disposal of the message and the
        /// start of the next queued report all happen here on the main thread.
        /// </summary>
        void Update()
        {
            if(smtpClient != null)
            {
                lock(locker)
                {
                    if(sendResult != SendResult.None)
                    {                       
                        if(OnSendResult != null)
                        {
                            bool success = sendResult == SendResult.Success;
                            OnSendResult(success, resultErrorMessage);
                            OnSendResult = null;
                        }
                        // Clearing smtpClient ends the busy state, which lets the check below
                        // start the next queued report.
                        smtpClient = null;
                        if(mailMessage != null)
                        {
                            mailMessage.Dispose();
                            mailMessage = null;
                        }
                    }                                      
                }               
                // Runs outside the lock. The dequeued closure calls SendReport, which sets
                // smtpClient again, so at most one queued report starts per frame.
                if(smtpClient == null && waitingReports.Count > 0)
                {
                    waitingReports.Dequeue()();
                }
            }
        }

        /// <summary>
        /// Builds six texts. Common gets every message followed by a newline, and each message also
        /// goes into the text for its own type. For example, an Error E then a Warning W give
        /// Common "E\nW\n", Errors "E" and Warnings "W".
        /// </summary>
        private Dictionary<FileType, string> CreateFileContents()
        {
            Dictionary<FileType, StringBuilder> fileContents = new Dictionary<FileType, StringBuilder>();          
            // Every FileType gets a builder, so a type with no messages still produces an empty
            // file.
            for (int i = 0; i <= (int)FileType.Common; i++)
            {
                FileType fileType = (FileType)i;
                fileContents.Add(fileType, new StringBuilder());
            }


            foreach(LogMessage message in allMessages)
            {
                fileContents[FileType.Common].Append(message.text);
                fileContents[FileType.Common].Append("\n");
                // The direct cast works because FileType values 0 to 4 equal Unity's LogType
                // values.
                FileType fileType = (FileType)message.type;
                fileContents[fileType].Append(message.text);               
                if(fileType == FileType.Log)
                {
                    fileContents[fileType].Append("\n");
                }
            }

            Dictionary<FileType, string> result = new Dictionary<FileType, string>();
            for (int i = 0; i <= (int)FileType.Common; i++)
            {
                FileType fileType = (FileType)i;
                string fileContent = fileContents[fileType].ToString();           
                result.Add(fileType, fileContent);
            }

            return result;       
        }

        /// <summary>
        /// File.CreateText replaces any existing content. An IOException on one file is logged and
        /// the loop moves on to the next file, and sw is closed in finally either way.
        /// </summary>
        private void CreateFiles(Dictionary<FileType, string> contents)
        {
            foreach(KeyValuePair<FileType, string> file in contents)
            {             
                FileType fileType = file.Key;
                string path = filePathes[fileType];
                string content = file.Value;
                StreamWriter sw = null;
                try
                {
                    sw = File.CreateText(path);
                    sw.AutoFlush = true;
                    sw.Write(content);                   
                }
                catch (IOException exc)
                {
                    // Debug.LogException reaches HandleUnityMessages as an Exception entry, which
                    // triggers a save of its own; isSavingFromHandler keeps that from nesting
                    // further.
                    Debug.LogException(exc);
                    Debug.Log(string.Format("IOException, Filepath:{0}", path));
                }
                finally
                {
                    if (sw != null)
                    {                      
                        sw.Close();
                        sw.Dispose();
                    }
                   
                }
            }
        }

        void Start()
        {      
            // Files go to a per-platform subfolder of persistentDataPath, created here if missing.
            string pathToDirectory = Path.Combine(Application.persistentDataPath, Application.platform.ToString());
            Directory.CreateDirectory(pathToDirectory);
            for (int i = 0; i <= (int)FileType.Common; i++)
            {
                FileType fileType = (FileType)i;
                // For example, Exception gives Exceptions.log and Common gives Commons.log.
                string path = Path.Combine(pathToDirectory, string.Format("{0}s.log", fileType.ToString()));
                filePathes.Add(fileType, path);
            }
        }

        void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps a disabled or destroyed
            // logger off Unity's static log event.
            Application.logMessageReceived += HandleUnityMessages;
        }

        void OnDisable()
        {
            Application.logMessageReceived -= HandleUnityMessages;
        }

        void HandleUnityMessages(string condition, string stackTrace, LogType type)
        {
            // Header example: an error logged at 3:05:09.42 PM gives "Error   [03:05:09.42]". hh
            // is a 12-hour clock with no AM/PM marker.
            string message =  type.ToString() + "   [" + System.DateTime.Now.ToString("hh:mm:ss.ff").ToUpper() + "]";

            // Server time, in the same format, is added only once ServerTimer exists and is
            // initialized, so early messages carry the local time alone.
            if(ServerTimer.DoesInstanceExist() && ServerTimer.Instance.IsInitialized)
            {
                message += "    [" + ServerTimer.Instance.CurrentTime.ToString("hh:mm:ss.ff") + "]";
            }

            message += string.Format("\n{0}\n", condition.ToString());

            // Warnings leave out the stack trace; every other type keeps it.
            if (type != LogType.Warning)
            {
                message += stackTrace + "\n";
            }

            AddMessage(new LogMessage(message, type));

            // Error, Assert and Exception entries are reported to analytics and written to disk at
            // once, so the files include them right away.
            if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
            {
                Analytics.Instance.LogEvent(AnalyticsEvent.Error, new Dictionary<string, object>
                {
                    { "Source", ErrorSource.Client },
                    { "Type", type },
                     { "Message", condition },
                });
                // SaveFiles may itself log from CreateFiles, which re-enters this handler. The
                // flag stops that inner call from saving again.
                if (!isSavingFromHandler)
                {
                    isSavingFromHandler = true;
                    try
                    {
                        SaveFiles();
                    }
                    finally
                    {
                        isSavingFromHandler = false;
                    }
                }
            }
        }


    }
