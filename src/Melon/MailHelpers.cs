/*
 * Sends one HTML e-mail through an SMTP server with SSL, optionally with attachments.
 * MailAttachment holds its content in a memory stream, and SendEmail turns each one into a
 * System.Net.Mail attachment through its File property. Any failure while building or sending is
 * rethrown with the main message fields appended.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace Melon
{
    static public class MailHelpers
    {
        static public void SendEmail(string to, string body, string subject, string fromAddress, string fromDisplay,
            string host, string credentialUser, string credentialPassword, int priority, List<MailAttachment> attachments)
        {
            try
            {
                using System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                msg.Body = body;
                msg.IsBodyHtml = true;
                msg.To.Add(new System.Net.Mail.MailAddress(to));


                msg.From = new System.Net.Mail.MailAddress(fromAddress, fromDisplay, System.Text.Encoding.UTF8);
                msg.Subject = subject;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;

                // Only the sign of priority matters: 5 gives High, -2 gives Low and 0 gives
                // Normal.
                if (priority > 0)
                    msg.Priority = System.Net.Mail.MailPriority.High;
                else if (priority < 0)
                    msg.Priority = System.Net.Mail.MailPriority.Low;
                else
                    msg.Priority = System.Net.Mail.MailPriority.Normal;

                // Add any attachments...
                if (attachments != null)
                {
                    foreach (MailAttachment att in attachments)
                    {
                        // The message is disposed at the end of the try block, and the attachments
                        // added here are disposed with it.
                        msg.Attachments.Add(att.File);
                    }
                }
             
                using System.Net.Mail.SmtpClient c = new System.Net.Mail.SmtpClient();
                c.Credentials = new System.Net.NetworkCredential(credentialUser, credentialPassword);

                // this is processed like the config form to break host name
                // down into host and port number...
                int i = host.IndexOf(':');
                // A host such as "smtp.example:587" splits into Host "smtp.example" and Port 587.
                // Without a colon, the client keeps its default port.
                if (i > -1)
                {
                    c.Host = host.Substring(0, i);
                    int p = 0;
                    // If the text after the colon is not a number, p stays 0, and SmtpClient
                    // rejects that port value; the catch below reports it.
                    int.TryParse(host.Substring(i + 1), out p);
                    c.Port = p;
                }
                else
                    c.Host = host;

                c.EnableSsl = true;
                c.Send(msg);
            }
            catch (Exception ex)
            {
                // The original exception becomes the inner exception. Its message is followed by
                // the recipient, body, subject, sender and host; credentialPassword is not
                // included.
                StringBuilder Strb = new StringBuilder();
                Strb.Append("\nTo:" + to);
                Strb.Append("\nbody:" + body);
                Strb.Append("\nsubject:" + subject);
                Strb.Append("\nfromAddress:" + fromAddress);
                Strb.Append("\nfromDisplay:" + fromDisplay);
                Strb.Append("\ncredentialUser:" + credentialUser);
                Strb.Append("\nHost:" + host);
                throw new Exception(ex.Message + Strb.ToString(), ex);
            }

        }


    }

    // Simple class to model an e-mail attachment.

    public class MailAttachment
    {
        /// <summary>
        /// Holds the attachment bytes; Data returns this same stream rather than a copy.
        /// </summary>
        MemoryStream stream;
        string filename;
        string mediaType;

          

          public Stream Data
          {
              get { return stream;  }
          }

          public string Filename
          {
              get { return filename ;}
          }

          public string MediaType
          {
              get { return mediaType; }
          }

          public System.Net.Mail.Attachment File
          {
              // Each read creates a new Attachment over the shared stream.
              get { return new System.Net.Mail.Attachment(Data, Filename, MediaType) ; }
          }


          // Constructs an attachment from the supplied data ...
           public MailAttachment(byte[] data, string filename)
            {
                stream = new MemoryStream(data);
                this.filename = filename;
                // Raw bytes are sent as a generic binary type.
                mediaType = "application/octet-stream";

            }

            public MailAttachment(string data, string filename)
            {
                // Text content is stored as UTF-8 bytes and labelled as HTML.
                stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data));
                this.filename = filename; 
                mediaType = "text/html";
                
            }

    }


}
