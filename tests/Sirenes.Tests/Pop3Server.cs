/*
 * Runs a dovecot POP3 server in a child process for tests, with its configuration, run, state and
 * maildir folders all under one fresh temp folder. The constructor picks a free loopback port,
 * writes the configuration, starts the process and polls the port until it accepts connections or
 * about ten seconds pass. AddMail then writes MIME messages straight into a user's maildir "new"
 * folder, where dovecot serves them, and Dispose kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MimeKit;

namespace Sirenes.Tests;

/// <summary>
/// A real POP3 server for the NKE tests: Debian's dovecot, started on 127.0.0.1 and a free port with a
/// configuration of its own, serving maildirs that the tests fill; any user logs in with <see cref="Password"/>.
/// </summary>
public sealed class Pop3Server : IDisposable
{
    public const string Password = "secret";

    private readonly string folder = TestHost.CreateFolder();
    private readonly Process process;
    /// <summary>
    /// Counts delivered mails so that each file name in a mailbox's "new" folder is unique.
    /// </summary>
    private int mailCount;

    public Pop3Server()
    {
        Port = FreePort();
        Directory.CreateDirectory(Path.Combine(folder, "mail"));
        Directory.CreateDirectory(Path.Combine(folder, "home"));
        foreach (string path in new[] { folder, Path.Combine(folder, "mail"), Path.Combine(folder, "home") })
        {
            // Mode 0b111_111_111 gives read, write and execute to everyone, since the
            // configuration has dovecot reach the mail and home folders as nobody/nogroup rather
            // than as the test user.
            File.SetUnixFileMode(path, (UnixFileMode)0b111_111_111);
        }

        string configuration = Path.Combine(folder, "dovecot.conf");
        File.WriteAllText(configuration, $$"""
            protocols = pop3
            listen = 127.0.0.1
            ssl = no
            disable_plaintext_auth = no
            base_dir = {{folder}}/run
            state_dir = {{folder}}/state
            log_path = {{folder}}/dovecot.log
            passdb {
              driver = static
              args = password={{Password}}
            }
            userdb {
              driver = static
              args = uid=nobody gid=nogroup home={{folder}}/home/%u
            }
            mail_location = maildir:{{folder}}/mail/%u
            service pop3-login {
              chroot =
              inet_listener pop3 {
                port = {{Port}}
              }
            }
            service anvil {
              chroot =
            }
            """);
        process = Process.Start(new ProcessStartInfo("dovecot", $"-F -c {configuration}") { RedirectStandardOutput = true, RedirectStandardError = true });
        // Polls at most 100 times, 100 ms apart; if the port never opens, the constructor still
        // returns without error.
        for (int i = 0; i < 100 && !IsListening(); i++)
        {
            Thread.Sleep(100);
        }
    }

    public int Port { get; }

    /// <summary>A port of 127.0.0.1 that nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS choose an unused port, which is read back before the listener is
        // released so dovecot can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Delivers a mail to the user's mailbox, with each attachment as a text file.</summary>
    public void AddMail(string user, DateTimeOffset date, params (string Name, string Content)[] attachments)
    {
        var body = new BodyBuilder { TextBody = "NKE" };
        foreach ((string name, string content) in attachments)
        {
            body.Attachments.Add(name, System.Text.Encoding.UTF8.GetBytes(content), new ContentType("text", "plain"));
        }

        var message = new MimeMessage { Date = date, Subject = "NKE", Body = body.ToMessageBody() };
        message.From.Add(MailboxAddress.Parse("station@example.org"));
        message.To.Add(MailboxAddress.Parse("nke@example.org"));

        string mailbox = Path.Combine(folder, "mail", user);
        // The empty name creates the mailbox folder itself; new, cur and tmp are the subfolders a
        // maildir needs.
        foreach (string sub in new[] { "", "new", "cur", "tmp" })
        {
            Directory.CreateDirectory(Path.Combine(mailbox, sub));
            File.SetUnixFileMode(Path.Combine(mailbox, sub), (UnixFileMode)0b111_111_111);
        }

        // ++mailCount runs before the second use, so the first mail is named "1001.M1.sirenes" and
        // the second "1002.M2.sirenes".
        message.WriteTo(Path.Combine(mailbox, "new", $"{1000 + ++mailCount}.M{mailCount}.sirenes"));
    }

    public void Dispose()
    {
        // Killing the whole tree also stops the service processes dovecot starts, not only the
        // master process.
        process.Kill(true);
        process.WaitForExit();
    }

    private bool IsListening()
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
