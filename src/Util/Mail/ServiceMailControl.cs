/*
 * Sends queued ServiceMail files. VerifyFiles lists the .bin files in the container or its Fast
 * subfolder and, for up to eleven of them, starts Send asynchronously on a randomly chosen server;
 * AsyncCallbackSend then collects each result. Send deserializes the file, zips any attachments in
 * a work folder for that message and sends the mail through SmtpClient. On failure it re-queues
 * the message with one more attempt or, past the limit, copies it to Trash. After the message has
 * been read, the work folder and the original file are deleted at the end. WriteLog appends
 * progress lines to a log file per hour.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections.Specialized;
using System.Net.Mail;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

using ICSharpCode.SharpZipLib.Zip;

namespace JALMENIA.ApplicationStandard.Util.Mail
{
    public class ServiceMailControl
    {
        /// <summary>
        /// Matches Send's signature, so Send can be started with BeginInvoke.
        /// </summary>
        private delegate bool AsyncSend(string hashCodeServiceMail, ServiceMailServer serviceMailServer, bool isFast);
        /// <summary>
        /// Set to the number of files listed by the last VerifyFiles call and decremented by each
        /// callback whose send ended without an exception.
        /// </summary>
        private int _total=0;
        
        private static void WriteBinary(byte[] bytesFile,string fileName,string path)
        {
            File.WriteAllBytes(path + "\\" + fileName, bytesFile);
        }

        /// <summary>
        /// Reads from the current position until the buffer, sized to the whole stream length, is
        /// full. The loop is needed because Read may return fewer bytes than asked. A 500-byte
        /// stream positioned at 100 yields 400 bytes and then throws with 100 bytes left.
        /// </summary>
        public static byte[] ReadBinary(FileStream stream)
        {
            // Length is number of bytes to read
            byte[] buffer = new byte[stream.Length];

            int offset = 0;
            int remaining = buffer.Length;

            while (remaining > 0)
            {
                int read = stream.Read(buffer, offset, remaining);
                
                if (read <= 0)
                    throw new EndOfStreamException
                        (String.Format("End of stream reached with {0} bytes left to read", remaining));
                
                remaining -= read;
                offset += read;
            }

            return buffer;
        }
        
        /// <summary>
        /// hashCodeServiceMail is the queued file name, such as 12345.bin, relative to the
        /// container or its Fast subfolder. Returns true when the mail was handed to SMTP or
        /// sending is switched off.
        /// </summary>
        private static bool Send(string hashCodeServiceMail,ServiceMailServer serviceMailServer,bool isFast)
        {
            // The limit defaults to 8 and is overridden by MailAttempts when that is set. A
            // non-numeric value throws here.
            int servicemail_attempts = 8;

            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MailAttempts"]))
                servicemail_attempts = Convert.ToInt32(ConfigurationManager.AppSettings["MailAttempts"]);

            string servicemail_container         = ServiceMailContainer.Container();
            string servicemail_container_folder  = string.Empty;
            string servicemail_container_subfolder = string.Empty;

            if (isFast)
                servicemail_container += "Fast\\";

            servicemail_container_folder = servicemail_container;

            BinaryFormatter bf = new BinaryFormatter();

            ServiceMail serviceMail;

            using (StreamReader sr = new StreamReader(servicemail_container + hashCodeServiceMail,System.Text.Encoding.Default))
            {
                serviceMail = (ServiceMail)bf.Deserialize(sr.BaseStream); sr.Close();
            }

            // Work folder for this message, such as SMC12345 for 12345.bin. Attachments go into a
            // subfolder named by the MailContainerAttachment setting, and the zip sits beside that
            // subfolder inside the work folder, so the final delete removes both.
            servicemail_container_folder += "SMC" + hashCodeServiceMail.Replace(".bin", "");

            servicemail_container_subfolder = servicemail_container_folder + "\\" + ServiceMailContainer.ContainerAttachment();            

            bool result = false;

            SmtpClient client=new SmtpClient();
            client.Host = serviceMailServer.Host;
            client.Port = serviceMailServer.Port;

            // Credentials are set only when both user and password are non-empty.
            if (!string.IsNullOrEmpty(serviceMailServer.User) && !string.IsNullOrEmpty(serviceMailServer.Password))
                client.Credentials = new System.Net.NetworkCredential(serviceMailServer.User, serviceMailServer.Password);

            using (MailMessage mail = new MailMessage())
            {
                mail.From = new MailAddress(serviceMailServer.FromMail, serviceMailServer.FromName);
                mail.To.Add(serviceMail.To);
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MailBcc"]))
                    mail.Bcc.Add(ConfigurationManager.AppSettings["MailBcc"]);
                mail.Subject = serviceMail.Subject;
                mail.Body = serviceMail.Body;
                mail.BodyEncoding = System.Text.Encoding.Default;
                mail.IsBodyHtml = true;
                // Maps by member name, so each ServiceMailPriority value in use needs a
                // MailPriority member with the same name (Low, Normal, High). Otherwise Parse
                // throws before the retry handling below.
                mail.Priority = (MailPriority)Enum.Parse(typeof(MailPriority), serviceMail.Priority.ToString());
                mail.SubjectEncoding = System.Text.Encoding.Default;

                try
                {
                    if (serviceMail.Attachments.Count > 0)
                    {
                        if (!Directory.Exists(servicemail_container_folder))
                            Directory.CreateDirectory(servicemail_container_folder);
                        if (!Directory.Exists(servicemail_container_subfolder))
                            Directory.CreateDirectory(servicemail_container_subfolder);
                                                
                        foreach (ServiceMailAttachment serviceMailAttachment in serviceMail.Attachments)
                            WriteBinary(serviceMailAttachment.Attachment, serviceMailAttachment.FileName, servicemail_container_subfolder);

                        FastZip fastZip = new FastZip();
                        
                        // Zips the attachment subfolder recursively with no file filter. The mail
                        // attachment itself is named after the setting plus .zip.
                        fastZip.CreateZip(servicemail_container_subfolder + ".zip", servicemail_container_subfolder, true, "");

                        using (FileStream fsCompress = new FileStream(servicemail_container_subfolder + ".zip", FileMode.Open, FileAccess.Read, FileShare.Delete))
                        {                                                       
                            // The zip bytes are copied into memory, so the attachment does not
                            // depend on the file staying open.
                            mail.Attachments.Add(
                                    new Attachment(
                                            new MemoryStream(ReadBinary(fsCompress)),ServiceMailContainer.ContainerAttachment() + ".zip"
                                    )
                            );

                            WriteLog("Attachment: " + servicemail_container_subfolder + ".zip" + ", " + fsCompress.Length + "bytes.");
                        }   
                    }           

                    // With the default limit of 8, a send that fails at Attempts 8 raises the
                    // count to 9 and goes straight to Trash, so a message gets at most nine tries.
                    // This check sends a file that already carries more attempts into the same
                    // Trash path.
                    if (serviceMail.Attempts > servicemail_attempts)
                        throw new ApplicationException("Very Attempts...");

                    // Unless MailContainerOnline is exactly YES, nothing is sent but the result is
                    // still true, so the queued file is deleted anyway.
                    if (ServiceMailContainer.ContainerOnline() == "YES")
                        client.Send(mail);

                    result = true;                
                }
                catch (Exception ex)
                {
                    // The re-saved copy gets a new hash-based file name and, for High priority,
                    // lands in Fast again. The original file is deleted in finally, so Save has to
                    // run before that.
                    serviceMail.Attempts++;
                   
                    if (serviceMail.Attempts <= servicemail_attempts)
                        serviceMail.Save();
                    else
                    {
                        if (!Directory.Exists(servicemail_container + "Trash\\"))
                            Directory.CreateDirectory(servicemail_container + "Trash\\");
                        if (File.Exists(servicemail_container + hashCodeServiceMail))
                            File.Copy(servicemail_container + hashCodeServiceMail, servicemail_container + "Trash\\" + hashCodeServiceMail, true);
                    } 

                    NameValueCollection collection=new NameValueCollection();
                    collection.Add("ServiceMail (DateTime)", DateTime.Now.ToString());

                    if (serviceMail != null)
                    {
                        collection.Add("ServiceMail (ServerHost)", serviceMailServer.Host);
                        collection.Add("ServiceMail (To)", serviceMail.To);   
                        collection.Add("ServiceMail (TryTimes)", serviceMail.Attempts.ToString());
                        collection.Add("ServiceMail (Attachments)", serviceMail.Attachments.Count.ToString());

                        int length=0;

                        foreach (ServiceMailAttachment serviceMailAttachment in serviceMail.Attachments)
                            length += serviceMailAttachment.Attachment.Length;

                        collection.Add("ServiceMail (AttachmentsLength)", length.ToString());
                    }

                    // Publishes the failure with these details through the exception management
                    // block.
                    ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex, collection);

                    result = false;
                }
                finally
                {
                    // Runs on success and failure alike. A Trash copy made above survives because
                    // it is a separate file.
                    if (Directory.Exists(servicemail_container_folder))
                        Directory.Delete(servicemail_container_folder, true);
                    if (File.Exists(servicemail_container + hashCodeServiceMail))
                        File.Delete(servicemail_container + hashCodeServiceMail);
                }

                return result;
            }
        }
        /// <summary>
        /// Appends a timestamped line to a log file in a Log folder under the container, one file
        /// per hour, named by year, month, day and hour. Errors are swallowed, so a logging failure
        /// does not reach the caller.
        /// </summary>
        public static void WriteLog(string action)
        {
            try
            {
                if (!Directory.Exists(ServiceMailContainer.Container() + "\\Log"))
                    Directory.CreateDirectory(ServiceMailContainer.Container() + "\\Log");

                if (!File.Exists(ServiceMailContainer.Container() + "\\Log\\" + DateTime.Now.ToString("yyyyMMddHH") + ".txt"))
                    File.Create(ServiceMailContainer.Container() + "\\Log\\" + DateTime.Now.ToString("yyyyMMddHH") + ".txt").Close();

                StreamWriter streamWriter =
                    new StreamWriter(ServiceMailContainer.Container() + "\\Log\\" + DateTime.Now.ToString("yyyyMMddHH") + ".txt", true, System.Text.Encoding.Default);

                streamWriter.WriteLine(string.Format("{0} - {1}", DateTime.Now.ToString(), action));
                streamWriter.Close();
            }
            catch {}
           
        }
        public int VerifyFiles(bool fast)
        {
            string hashCodeServiceMail;

            AsyncCallback callback;
            AsyncSend asyncSend;

            Random random = new Random();

            // Highest server index. random.Next(0, maxServers + 1) then picks any index from 0 to
            // Count - 1, so 0 to 2 for three servers.
            int maxServers = ServiceMailContainer.GetServers().Count - 1;
            int count = 0;

            string[] files;

            // Before any mail is saved the container folders don't exist yet.
            if (!Directory.Exists(ServiceMailContainer.Container() + "Fast\\"))
                Directory.CreateDirectory(ServiceMailContainer.Container() + "Fast\\");

            // Directory.GetFiles is not recursive, so the normal pass does not pick up files in
            // Fast, Trash, Log or the SMC work folders.
            if (fast)
                files = Directory.GetFiles(ServiceMailContainer.Container() + "Fast\\");
            else
                files = Directory.GetFiles(ServiceMailContainer.Container());

            _total=files.Length;

            foreach (string file in files)
            {
                // The check runs before each dispatch, so one call starts at most eleven sends,
                // for count 0 through 10.
                if (count > 10)
                {
                    break;
                }

                hashCodeServiceMail = file.Substring(file.LastIndexOf("\\") + 1);

                WriteLog("Processing file: " + hashCodeServiceMail);
    
                asyncSend = new AsyncSend(Send);

                callback = new AsyncCallback(AsyncCallbackSend);

                // Send runs without being awaited, and the file name is passed as state for the
                // callback's log line. The returned count is therefore of sends started, not sends
                // finished.
                asyncSend.BeginInvoke(hashCodeServiceMail, ServiceMailContainer.GetServers()[random.Next(0, maxServers + 1)], fast, callback, hashCodeServiceMail);
        
                count++;
            }

            return count;
        }
        /// <summary>
        /// EndInvoke rethrows any exception from Send, and it is caught and logged here, so _total
        /// is decremented only for sends that returned normally.
        /// </summary>
        private void AsyncCallbackSend(IAsyncResult asyncResult)
        {
            try
            {
                AsyncSend dlgt = (AsyncSend)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;

                string result = dlgt.EndInvoke(asyncResult).ToString();

                Interlocked.Decrement(ref _total);

                WriteLog("On CallBack: result is " + result);
                WriteLog("Finish process file: " + asyncResult.AsyncState.ToString());
            }
            catch (Exception ex)
            {
                WriteLog("On CallBack, problem occurred: " + ex.Message);
            }
        }
    }
}
