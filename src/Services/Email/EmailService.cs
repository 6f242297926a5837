/*
 * Sends one mail with a single attached file through the shop's own SMTP account. It returns a
 * success flag with a short detail rather than throwing, so every failure, from a missing file to
 * a refused login, comes back as its message.
 */
using System.Net;
using System.Net.Mail;
using TellaLor.Shop.Models;

namespace TellaLor.Services.Email;

public static class EmailService
{
    /// <summary>Send a mail with one file attached, using the shop's own mail account.</summary>
    public static async Task<(bool Ok, string Detail)> Send(EmailSettings settings, string toAddress, string subject, string body, string attachmentPath)
    {
        // Refused before any file is opened or any connection is made.
        if (!settings.Configured)
            return (false, "Email is not set up - add the shop's mail account in Settings first.");

        try
        {
            // The account's username also serves as the sender address.
            using var message = new MailMessage(settings.Username, toAddress, subject, body);
            using var attachment = new Attachment(attachmentPath);
            message.Attachments.Add(attachment);

            // SSL is always on, so the configured host and port must accept an encrypted
            // connection.
            using var client = new SmtpClient(settings.Host, settings.Port)
            {
                Credentials = new NetworkCredential(settings.Username, settings.Password),
                EnableSsl = true
            };

            await client.SendMailAsync(message);
            return (true, "Sent");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
