// Stand-in for the SMTP server the Email redirect sends through (MailHelpers.SendEmail: SmtpClient
// with EnableSsl, so STARTTLS is required).  At start it makes a self-signed certificate for
// localhost/127.0.0.1 and adds it to Mono's trust store of this user ($XDG_CONFIG_HOME/.mono, via
// cert-sync --user), so SmtpClient accepts it.  It answers EHLO, STARTTLS, AUTH (PLAIN/LOGIN), MAIL,
// RCPT, DATA, RSET, NOOP and QUIT as an SMTP server does and records each message it accepts as
// <folder>/mail-N.eml ("X-Mail-From:", "X-Rcpt-To:" and "X-Auth:" lines, then the message).
// Run alone: mono SmtpServer.exe <port> <folder>

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Mono.Security.X509.Extensions;

namespace SmtpStandIn
{
	/// <summary>
	/// Start first makes and trusts the certificate, then runs one background thread that accepts
	/// loopback connections and gives each its own background session thread. Sessions share only
	/// the certificate and the message counter; Interlocked keeps the counter's numbers distinct
	/// across sessions, and it starts at the count of mail files already in the folder, so earlier
	/// recordings are not overwritten. Stop ends the listener, whose SocketException then makes the
	/// accept thread return.
	/// </summary>
	public class SmtpServer
	{
		private readonly TcpListener _listener;
		private readonly string _folder;
		private X509Certificate2 _cert;
		private int _count;

		public SmtpServer(int port, string folder)
		{
			_folder = folder;
			Directory.CreateDirectory(folder);
			_count = Directory.GetFiles(folder, "mail-*.eml").Length;
			_listener = new TcpListener(IPAddress.Loopback, port);
		}

		public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

		public void Start()
		{
			_cert = makeTrustedCertificate();
			_listener.Start();
			Thread t = new Thread(() =>
			{
				while (true)
				{
					TcpClient c;
					try { c = _listener.AcceptTcpClient(); }
					catch (SocketException) { return; }
					new Thread(() => session(c)) { IsBackground = true }.Start();
				}
			});
			t.IsBackground = true;
			t.Start();
		}

		public void Stop()
		{
			_listener.Stop();
		}

		public static void Main(string[] args)
		{
			SmtpServer s = new SmtpServer(int.Parse(args[0]), args[1]);
			s.Start();
			Console.WriteLine("SMTP stand-in on 127.0.0.1:{0}, recording to {1}", s.Port, args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		// a new subject each time, so cert-sync never takes it for one it has already
		private X509Certificate2 makeTrustedCertificate()
		{
			RSA rsa = RSA.Create();
			rsa.KeySize = 2048;
			string name = "CN=localhost, OU=" + Guid.NewGuid().ToString("N");
			var b = new Mono.Security.X509.X509CertificateBuilder(3);
			b.SerialNumber = Guid.NewGuid().ToByteArray();
			b.IssuerName = name;
			b.SubjectName = name;
			b.NotBefore = DateTime.UtcNow.AddDays(-1);
			b.NotAfter = DateTime.UtcNow.AddDays(30);
			b.SubjectPublicKey = rsa;
			b.Hash = "SHA256";
			b.Extensions.Add(new SubjectAltNameExtension(null, new[] { "localhost", "127.0.0.1" }, new[] { "127.0.0.1" }, null));
			BasicConstraintsExtension bc = new BasicConstraintsExtension();
			bc.CertificateAuthority = true;
			b.Extensions.Add(bc);
			byte[] raw = b.Sign(rsa);

			string pem = Path.Combine(_folder, "smtp-cert.pem");
			File.WriteAllText(pem, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(raw, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
			ProcessStartInfo psi = new ProcessStartInfo("cert-sync", "--quiet --user \"" + pem + "\"");
			psi.UseShellExecute = false;
			using (Process p = Process.Start(psi))
			{
				p.WaitForExit();
				if (p.ExitCode != 0)
					throw new InvalidOperationException("cert-sync failed: " + p.ExitCode);
			}

			var p12 = new Mono.Security.X509.PKCS12();
			p12.Password = "smtp";
			p12.AddCertificate(new Mono.Security.X509.X509Certificate(raw));
			p12.AddPkcs8ShroudedKeyBag(rsa);
			return new X509Certificate2(p12.GetBytes(), "smtp");
		}

		private void session(TcpClient client)
		{
			using (client)
			{
				Stream stream = client.GetStream();
				StreamReader r = new StreamReader(stream, Encoding.ASCII);
				StreamWriter w = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
				bool tls = false;
				string auth = "", from = null;
				List<string> to = new List<string>();
				try
				{
					w.WriteLine("220 localhost ESMTP stand-in");
					string line;
					while ((line = r.ReadLine()) != null)
					{
						string[] words = line.Split(' ');
						string verb = words[0].ToUpperInvariant();
						string arg = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";

						if (verb == "EHLO" || verb == "HELO")
						{
							w.WriteLine("250-localhost");
							w.WriteLine(tls ? "250 AUTH PLAIN LOGIN" : "250 STARTTLS");
						}
						else if (verb == "STARTTLS" && !tls)
						{
							w.WriteLine("220 Ready to start TLS");
							SslStream ssl = new SslStream(stream);
							ssl.AuthenticateAsServer(_cert);
							stream = ssl;
							r = new StreamReader(stream, Encoding.ASCII);
							w = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
							tls = true;
						}
						else if (!tls && verb != "QUIT" && verb != "NOOP" && verb != "RSET")
							w.WriteLine("530 Must issue a STARTTLS command first");
						else if (verb == "AUTH")
						{
							if (words.Length > 2)
								auth = Encoding.UTF8.GetString(Convert.FromBase64String(words[2])).Replace('\0', ' ').Trim();
							else if (words.Length > 1 && words[1].ToUpperInvariant() == "LOGIN")
							{
								w.WriteLine("334 VXNlcm5hbWU6");
								auth = Encoding.UTF8.GetString(Convert.FromBase64String(r.ReadLine()));
								w.WriteLine("334 UGFzc3dvcmQ6");
								auth += " " + Encoding.UTF8.GetString(Convert.FromBase64String(r.ReadLine()));
							}
							else
							{
								w.WriteLine("334 ");
								auth = Encoding.UTF8.GetString(Convert.FromBase64String(r.ReadLine())).Replace('\0', ' ').Trim();
							}
							// Any credentials get 235 here, where a real SMTP server checks them
							// and answers 535 when they are wrong.
							w.WriteLine("235 Authentication successful");
						}
						else if (verb == "MAIL" && arg.ToUpperInvariant().StartsWith("FROM:"))
						{
							from = arg.Substring(5).Trim();
							to.Clear();
							w.WriteLine("250 OK");
						}
						else if (verb == "RCPT" && arg.ToUpperInvariant().StartsWith("TO:"))
						{
							if (from == null)
								w.WriteLine("503 Need MAIL command");
							else
							{
								to.Add(arg.Substring(3).Trim());
								w.WriteLine("250 OK");
							}
						}
						else if (verb == "DATA")
						{
							if (to.Count == 0)
							{
								w.WriteLine("503 Need RCPT command");
								continue;
							}
							w.WriteLine("354 End data with <CR><LF>.<CR><LF>");
							StringBuilder msg = new StringBuilder();
							msg.Append("X-Mail-From: " + from + "\r\nX-Rcpt-To: " + string.Join(", ", to) + "\r\nX-Auth: " + auth + "\r\n");
							while ((line = r.ReadLine()) != null && line != ".")
								msg.Append((line.StartsWith(".") ? line.Substring(1) : line) + "\r\n");
							int n = Interlocked.Increment(ref _count);
							File.WriteAllText(Path.Combine(_folder, "mail-" + n + ".eml"), msg.ToString());
							from = null;
							to.Clear();
							w.WriteLine("250 OK: queued as " + n);
						}
						else if (verb == "RSET")
						{
							from = null;
							to.Clear();
							w.WriteLine("250 OK");
						}
						else if (verb == "NOOP")
							w.WriteLine("250 OK");
						else if (verb == "QUIT")
						{
							w.WriteLine("221 Bye");
							return;
						}
						else
							w.WriteLine("502 Command not implemented");
					}
				}
				catch (IOException) { }
				catch (System.Security.Authentication.AuthenticationException) { }
			}
		}
	}
}
