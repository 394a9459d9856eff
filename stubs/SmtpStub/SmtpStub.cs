// Stand-in for the SMTP server that SimpleSmptClient sends through, built on the SmtpServer package.
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmptClient
{
    public class SmtpStub : MessageStore
    {
        private static string folder;

        /// <summary>
        /// Arguments in order: port, login, password, folder. Listens on 127.0.0.1 until stopped.
        /// </summary>
        public static async Task Main(string[] args)
        {
            folder = Directory.CreateDirectory(args[3]).FullName;
            // A self-signed certificate for STARTTLS; clients may trust it through SSL_CERT_FILE.
            CertificateRequest request = new CertificateRequest("CN=localhost", ECDsa.Create(), HashAlgorithmName.SHA256);
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(Path.Combine(folder, "localhost.pem"), certificate.ExportCertificatePem());

            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .Endpoint(endpoint => endpoint
                    .Endpoint(new IPEndPoint(IPAddress.Loopback, Convert.ToInt32(args[0])))
                    .AllowUnsecureAuthentication(true)
                    .Certificate(certificate))
                .Build();
            SmtpServer.ComponentModel.ServiceProvider services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new DelegatingUserAuthenticator((string user, string password) => user == args[1] && password == args[2]));
            // Recipients are refused with 550 until the session has logged in.
            services.Add(new DelegatingMailboxFilter((ISessionContext context, IMailbox to, IMailbox from) => context.Authentication.IsAuthenticated));
            services.Add(new SmtpStub());
            await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }

        // Saves the message as received to a new .eml file and prints its path.
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            string path = Path.Combine(folder, Guid.NewGuid() + ".eml");
            File.WriteAllBytes(path, buffer.ToArray());
            Console.WriteLine(path);
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}
