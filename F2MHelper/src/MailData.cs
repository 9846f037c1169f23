/*
 * Builds System.Net.Mail objects for sending: a message with sender, recipients, subject and text
 * and HTML bodies, file attachments, and addresses with display names. GetMailMessage resolves
 * each address through GetMailAddress, which falls back to a name taken from the address itself
 * via GetDisplayNameOrFromEmail, and adds the bodies through SetAlternateViews. Attachments are
 * built separately by GetAttacments and returned as a list rather than added to the message.
 * Failures are logged and turn into null results or skipped items instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;

namespace F2MHelper
{
    public class MailData
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Returns null when there are no recipients. Otherwise the message is returned even if a
        /// step threw, so it may be only partly filled; recipients whose address cannot be built
        /// are skipped.
        /// </summary>
        public static System.Net.Mail.MailMessage GetMailMessage(string fromAddresss, string fromName,
                                                            string[] toAddresses, string toName,
                                                            string subject, string bodyHtml, string bodyTxt)
        {
            MailMessage mailmsg = null;

            if (null == toAddresses || toAddresses.Length == 0)
            {
                logger.Warn("Try to send email with no TO destination addresses.");
                return null;
            }
            
            try
            {
                logger.Trace("Start to create Mail Message Data.");

                mailmsg = new MailMessage();
                MailAddress mailaddr = GetMailAddress(fromAddresss, fromName);
                // Set From:
                
                mailmsg.From = mailaddr;

                // Every recipient uses the same toName, so with a non-empty toName all recipients
                // share one display name.
                foreach (string email in toAddresses)
                {
                    try
                    {
                        // Set To:
                        mailaddr = GetMailAddress(email, toName);
                        if (null != mailaddr)
                            mailmsg.To.Add(mailaddr);
                        else
                            logger.Warn("Impossible to add new Mail Address ({0}) to the Mail Message.",email);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to add email. Error: '{0}'.", email, e.Message);
                    }
                }

                // Set Subject:
                mailmsg.Subject = subject;
                mailmsg.SubjectEncoding = System.Text.Encoding.UTF8;

                // Set Body:
                SetAlternateViews(ref mailmsg, bodyTxt, "text/plain", false);
                // Added after the plain view; IsBodyHtml ends up true only when the HTML body is
                // non-empty, because an empty body makes this call return early.
                SetAlternateViews(ref mailmsg, bodyHtml, "text/html", true);
                
                // Common properties:
                mailmsg.BodyEncoding = System.Text.Encoding.UTF8;
                logger.Trace("Created mail message: {0}.", mailmsg.ToString());
            }
            catch (Exception e)
            {
                logger.Error("Failed to get admin email. Error: '{0}'.", e.Message);
            }
            return mailmsg;
        }

        /// <summary>
        /// Does not attach anything to message; it only requires it to be non-null and returns the
        /// attachments for the caller to add. Returns null for a null message or for no files, and
        /// files that fail to load are left out.
        /// </summary>
        public static List<Attachment> GetAttacments(ref MailMessage message, string[] files)
        {
            List<Attachment> attachments = null;

            if (null != message)
            {
                if (null != files && files.Length > 0)
                {
                    attachments = new List<Attachment>();
                    Attachment attacment = null;
                    foreach (string fileAtt in files)
                    {
                        attacment = GetAttacment(fileAtt,null);
                        try
                        {
                            if (null != attacment)
                                attachments.Add(attacment);
                        }
                        catch (Exception e)
                        {
                            logger.Error("Failed to add attacment {0} to attachments collection. Error: {1}",
                                fileAtt, e.Message);
                        }
                        finally
                        {
                            // Disposes an attachment that was built but did not make it into the
                            // list, releasing its file; attachments in the list stay open for the
                            // caller.
                            try
                            {
                                if (null != attacment && !attachments.Contains(attacment))
                                    attacment.Dispose();
                            }
                            catch (Exception e)
                            {
                                logger.Error("Finally failed (GetAttacments) to dispose attachment data. Error: {0}",
                                    e.Message);
                            }
                        }
                    }
                }
                else
                    logger.Debug("No attacments to add.");
            }
            else
                logger.Warn("Mail message object is null!!");

            return attachments;
        }

        /// <summary>
        /// Sends the file as application/octet-stream, named after the file unless name is given,
        /// with the file's creation, write and access times copied into the content disposition.
        /// Returns null if the file cannot be opened; if a later step fails, the attachment is
        /// still returned without the remaining settings.
        /// </summary>
        public static Attachment GetAttacment(string attUrl, string name)
        {
            string fName;
            Attachment attachment=null;
            try
            {
                fName = FoldersBase.GetFileName(attUrl);
                // create the attachment for the file
                attachment = new Attachment(attUrl, "application/octet-stream");
                if (string.IsNullOrEmpty(name))
                    name = fName;
                logger.Trace("Set attacment file name: {0}.",name);
                // Set attachment name to file name
                attachment.Name = name;

                // get the attachment's content disposition
                System.Net.Mime.ContentDisposition content_disposition = attachment.ContentDisposition;

                // update the dates on the content disposition to keep in sync
                // with the physical files
                content_disposition.CreationDate = System.IO.File.GetCreationTime(attUrl);
                content_disposition.ModificationDate = System.IO.File.GetLastWriteTime(attUrl);
                content_disposition.ReadDate = System.IO.File.GetLastAccessTime(attUrl);
                logger.Trace("Finished to create attachment from file {0}.", attUrl);
            }
            catch (Exception e)
            {
                logger.Error("Failed to create attachment from file: {0}. Error: {1}.", attUrl, e.Message);
            }
            
            return attachment;
        }

        /// <summary>
        /// plainText is the MIME type string, such as "text/plain" or "text/html". An empty body
        /// adds nothing and leaves IsBodyHtml unchanged; otherwise IsBodyHtml is set from the last
        /// view added.
        /// </summary>
        public static void SetAlternateViews(ref MailMessage message, string body, string plainText, bool IsBodyHtml)
        {
            if (string.IsNullOrEmpty(body))
                return;

            try
            {
                // Create the alternate view
                AlternateView alternate = AlternateView.CreateAlternateViewFromString(body,
                    new System.Net.Mime.ContentType(plainText));

                //Add the alternate body to the message.
                message.AlternateViews.Add(alternate);
                message.IsBodyHtml = IsBodyHtml;

                logger.Trace("Added Email alternative view from string: {0}.", body);
            }
            catch (Exception e)
            {
                logger.Error("Failed to create alternative view from string: {0}. Error: {1}.", body, e.Message);
            }
        }

        /// <summary>
        /// Tries the given display name first; if building the address throws, it retries with a
        /// name derived from the email alone. Since both tries use the same email, a malformed
        /// address fails twice and returns null.
        /// </summary>
        public static MailAddress GetMailAddress(string email, string display_name)
        {
            MailAddress emailHandle_From = null;
          
            //Set the name of the email
            string name = "";//to their email name
            //Display name
            try
            {
                name = GetDisplayNameOrFromEmail(email, display_name);
                // Reciepent e-mail address.
                emailHandle_From = new MailAddress(email, name, System.Text.Encoding.UTF8);

            }
            catch (Exception e)
            {
                logger.Error("Failed to get display name from email: {0}. Error: {1}.",email, e.Message);
                emailHandle_From = null;
            }

            if (emailHandle_From == null)
            {
                try
                {
                    // Display By Email Address
                    name = GetDisplayNameOrFromEmail(email, "");
                    // Reciepent e-mail address.
                    emailHandle_From = new MailAddress(email, name, System.Text.Encoding.UTF8);
                }
                catch (Exception e)
                {
                    logger.Error("Failed to get display name BY EMAIL ADDRESS from email: {0}. Error: {1}.",email, e.Message);
                }
            }
            return emailHandle_From;
        }

        public static string GetDisplayNameOrFromEmail(string email, string display_name)
        {
            if (!string.IsNullOrEmpty(display_name))
                return display_name;
            if (string.IsNullOrEmpty(email))
                return "Unknown";
            try
            {
                string[] parts = email.Split(new char[] { '@' });
                if (parts == null || parts.Length != 2)
                    return "Unknown";
                string name = parts[0];
                name = name.Replace(".", " ");
                return name;
            }
            catch (Exception e)
            { 
                logger.Error("Failed to get display name from email: {0}. Error: {1}.",email, e.Message);
            }
            return "Unknown";
        }
    }
}
