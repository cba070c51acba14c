/*
 * Builds and sends one crash-report mail over SMTP on port 587 with SSL enabled, logging in with a
 * fixed sender account. Subject and body fall back to defaults when null. An existing file is
 * attached, with its file-system dates and size copied into the attachment headers. Sending is
 * synchronous, so the call blocks until the server answers, and any SMTP or file error reaches the
 * caller.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;

namespace Common.Network
{
    public static class Emailer
    {
        /// <summary>
        /// Sends a crash report; all arguments are optional, and a missing or nonexistent
        /// attachment path just sends the mail without a file. The account's password is read from
        /// the LANRORO_SMTP_PASSWORD environment variable.
        /// </summary>
        public static void SendEmail(string attachmentPath = null, string subject = null, string body = null)
        {
            using (SmtpClient smtpServer = new SmtpClient
                   {
                       Host = "mail.gandi.net", Port = 587, DeliveryMethod = SmtpDeliveryMethod.Network,
                       UseDefaultCredentials = false,
                       Credentials = new NetworkCredential("bugs@crashreports.example", Environment.GetEnvironmentVariable("LANRORO_SMTP_PASSWORD")), EnableSsl = true
                   })
                using (MailMessage message = new MailMessage())
                {
                    message.From = new MailAddress("bugs@crashreports.example");
                    message.To.Add("support@crashreports.example");
                    // Only null falls back to the default text; an empty string is kept as given.
                    message.Subject = subject ?? "Crash Report for " + Environment.OSVersion;
                    message.Body = body ?? "A crash occured";
                    if (!string.IsNullOrEmpty(attachmentPath))
                        if (File.Exists(attachmentPath))
                        {
                            // The attachment is always labeled as a zip archive, whatever the file
                            // actually holds.
                            Attachment attFile = new Attachment(attachmentPath, MediaTypeNames.Application.Zip);
                            ContentDisposition attachmentFormat = attFile.ContentDisposition;

                            attachmentFormat.CreationDate = File.GetCreationTime(attachmentPath);
                            attachmentFormat.ModificationDate = File.GetLastWriteTime(attachmentPath);
                            attachmentFormat.ReadDate = File.GetLastAccessTime(attachmentPath);
                            attachmentFormat.FileName = Path.GetFileName(attachmentPath);
                            attachmentFormat.Size = new FileInfo(attachmentPath).Length;
                            attachmentFormat.DispositionType = DispositionTypeNames.Attachment;

                            message.Attachments.Add(attFile);
                        }
                    // Disposing the message at the end of the using block also releases the
                    // attachment's open file.
                    smtpServer.Send(message);
                }
        }
    }
}
