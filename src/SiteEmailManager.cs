using System;
using System.Net;
using System.Net.Mail;

namespace Bralarex.Function.Site
{
    public static class SiteEmailManager
    {
        /// <summary>
        /// Sends an HTML mail through the given SMTP server and returns "OK", or the error's
        /// message instead of throwing. The site, when given, closes the body; the culture is
        /// sent as the mail's language.
        /// </summary>
        public static string SendEmail(string from, string to, string appName, string subject, string htmlBody, string unused, string smtpHost, int smtpPort, string smtpUser, string smtpPassword, string site, string culture)
        {
            try
            {
                using (MailMessage message = new MailMessage(new MailAddress(from, appName), new MailAddress(to)))
                using (SmtpClient client = new SmtpClient(smtpHost, smtpPort))
                {
                    message.Subject = subject;
                    message.Body = site.Length > 0 ? htmlBody + "<BR>" + site : htmlBody;
                    message.IsBodyHtml = true;
                    message.Headers.Add("Content-Language", culture);
                    client.Credentials = new NetworkCredential(smtpUser, smtpPassword);
                    client.Send(message);
                }
                return "OK";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
