/*
 * Mails a bill to a real SMTP server started inside the test on a loopback port. The server uses a
 * throwaway self-signed certificate, STARTTLS and required login. The test then parses the one
 * stored message with MimeKit and checks its sender, recipient, subject and attached PDF bytes.
 * The same server then refuses a wrong password, which must come back as a reason rather than an
 * exception. A second test shows that settings holding only a port get the setup message.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using TellaLor.Services.Email;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

public class EmailTests
{
    /// <summary>Keeps the one mail the server takes.</summary>
    sealed class Inbox : MessageStore
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's await from resuming inline on the
        /// server's receive path when TrySetResult runs.
        /// </summary>
        public TaskCompletionSource<byte[]> Got { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // TrySetResult keeps only the first message, and any later message does not throw. The
            // buffer is copied to an array so the test can parse it after the call returns.
            Got.TrySetResult(buffer.ToArray());
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        // The certificate names the loopback address, which is the host the client dials below.
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The validity window runs one day either side of now, so the certificate is current
        // whenever the test runs.
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Through PFX, so the server's TLS gets a certificate whose key it can use on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port. The listener is stopped at once so the SMTP
    /// server can bind that port itself.
    /// </summary>
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task A_bill_is_mailed_over_STARTTLS_with_the_shops_login_and_the_pdf_attached()
    {
        using var cert = SelfSigned();
        var port = FreePort();
        var inbox = new Inbox();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(inbox);
        services.Add(new DelegatingUserAuthenticator((user, password) => user == "shop@example.test" && password == "app-password"));
        // Login only after STARTTLS (the server's default), and no mail without it.
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(cert).AuthenticationRequired())
            .Build();
        using var stop = new CancellationTokenSource();
        // StartAsync runs until the token is cancelled. The task is kept so the finally block can
        // wait for the server to shut down.
        var running = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);

        // Send takes a file path, so the PDF bytes are written to a temp folder. The folder is
        // deleted in the finally block.
        var folder = Directory.CreateTempSubdirectory("tellalor-mail-");
        var pdf = Path.Combine(folder.FullName, "Invoice-INV-0007.pdf");
        var bytes = "%PDF-1.4 the bill"u8.ToArray();
        File.WriteAllBytes(pdf, bytes);

        // This test process trusts the one certificate its own server shows, and nothing else.
#pragma warning disable SYSLIB0014
        ServicePointManager.ServerCertificateValidationCallback = (_, shown, _, _) => shown?.GetCertHashString() == cert.GetCertHashString();
        try
        {
            // The server starts in the background, so the send waits until the port accepts a
            // connection.
            await WaitForListening(port);
            var shop = new EmailSettings { Host = "127.0.0.1", Port = port, Username = "shop@example.test", Password = "app-password" };
            var (ok, detail) = await EmailService.Send(shop, "asha@example.test", "Galaxy Mobiles — bill INV-0007",
                "Please find attached bill INV-0007.", pdf);
            Assert.True(ok, detail);

            // WaitAsync caps the wait at 20 seconds, so a message that never arrives fails the
            // test instead of hanging it.
            var mail = MimeMessage.Load(new MemoryStream(await inbox.Got.Task.WaitAsync(TimeSpan.FromSeconds(20))));
            Assert.Equal("shop@example.test", Assert.Single(mail.From.Mailboxes).Address);
            Assert.Equal("asha@example.test", Assert.Single(mail.To.Mailboxes).Address);
            Assert.Equal("Galaxy Mobiles — bill INV-0007", mail.Subject);
            // The single attachment must be a MimePart. Its file name is expected to match the
            // file name of the path handed to Send.
            var attached = Assert.IsType<MimePart>(Assert.Single(mail.Attachments));
            Assert.Equal("Invoice-INV-0007.pdf", attached.FileName);
            using var read = new MemoryStream();
            // DecodeTo undoes the transfer encoding, so the result can be compared byte for byte
            // with what was written to disk.
            attached.Content.DecodeTo(read);
            Assert.Equal(bytes, read.ToArray());

            // A wrong password is refused by the server and comes back as the reason, not a throw.
            var (refused, why) = await EmailService.Send(new EmailSettings { Host = "127.0.0.1", Port = port, Username = "shop@example.test", Password = "wrong" },
                "asha@example.test", "x", "x", pdf);
            Assert.False(refused);
            Assert.NotEmpty(why);
        }
        finally
        {
            // The validation callback is process-wide, so it is cleared before any other test can
            // run.
            ServicePointManager.ServerCertificateValidationCallback = null;
#pragma warning restore SYSLIB0014
            stop.Cancel();
            // Cancelling ends the server task with OperationCanceledException, which is swallowed
            // here. Any other exception still fails the test.
            try { await running; } catch (OperationCanceledException) { }
            folder.Delete(true);
        }
    }

    [Fact]
    public async Task A_shop_without_a_mail_account_is_told_to_set_one_up_and_nothing_is_sent()
    {
        // The attachment path does not exist, yet the result is the setup message. The missing
        // mail account is reported before the file matters.
        var (ok, detail) = await EmailService.Send(new EmailSettings { Port = 587 }, "asha@example.test", "x", "x", "no-such-file.pdf");
        Assert.False(ok);
        Assert.Equal("Email is not set up - add the shop's mail account in Settings first.", detail);
    }

    /// <summary>
    /// Tries up to 51 times, 100 ms apart. Once tries reaches 50 the exception filter no longer
    /// matches, so the next SocketException escapes and fails the test.
    /// </summary>
    static async Task WaitForListening(int port)
    {
        for (var tries = 0; ; tries++)
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); return; }
            catch (SocketException) when (tries < 50) { await Task.Delay(100); }
        }
    }
}
