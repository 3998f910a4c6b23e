// Stand-in for the support mail server (the real one can't be had here): an SMTP server on 127.0.0.1 that offers
// STARTTLS with the given certificate, accepts any login and keeps each received mail as a .eml file in a folder.
// Usage: MailServer PORT FOLDER CERT.pem KEY.pem (port 0 picks a free one); prints "listening on 127.0.0.1:PORT" first.
using System.Buffers;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

var folder = Directory.CreateDirectory(args[1]).FullName;
var certificate = X509CertificateLoader.LoadPkcs12(X509Certificate2.CreateFromPemFile(args[2], args[3]).Export(X509ContentType.Pkcs12), null);
var options = new SmtpServerOptionsBuilder().ServerName("localhost")
	.Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0]))).Certificate(certificate))
	.Build();
var listeners = new EndpointListenerFactory();
listeners.EndpointStarted += (s, e) => Console.WriteLine("listening on " + e.LocalEndPoint);
var services = new ServiceProvider();
services.Add(listeners);
services.Add(new DelegatingUserAuthenticator((user, password) => true));
services.Add(new FolderStore(folder));
await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);

class FolderStore(string folder) : MessageStore
{
	int count;

	public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
	{
		var name = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref count)}.eml");
		await File.WriteAllBytesAsync(name + ".part", buffer.ToArray(), cancellationToken);
		File.Move(name + ".part", name);
		Console.WriteLine("mail from " + transaction.From.User + "@" + transaction.From.Host + " kept in " + name);
		return SmtpResponse.Ok;
	}
}
