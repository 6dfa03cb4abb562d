/*
 * Downloads one station's POP3 mail attachments into a per-account folder and copies each saved
 * file into the shared process directory for later parsing. Messages are read from the highest
 * index down. Reading stops at the first message older than the history window, or at the first
 * attachment already on disk, which marks where an earlier run left off. The process-directory
 * copies are prefixed with the account name and a '#', the form that NkeTask splits on.
 */
namespace FendaVia.Influx.Sirenes
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using MailKit;
    using MailKit.Net.Pop3;
    using MimeKit;
    using FendaVia.Em2s;

    public class NkePopDriver : INkePopDriver
    {
        private const string AttachementExtension = ".txt";

        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

        public string DownloadAttachments(NkeGeneralSettings settings, NkeSireneStation station)
        {
            NkeEnvironment.CheckEnvironement();

            using var client = new Pop3Client();

            string message = SirenesResources.FetchingPop3Emails.FormatCurrentCulture(station.UserName);
            TraceSource.TraceInformation(message);

            client.Connect(station.ServerAddress, station.ServerPort, station.UseSsl);
            client.Authenticate(station.UserName, station.Password);

            int messageCount = client.GetMessageCount();
            // '@' and '.' in the user name become '_' before the name is made file-safe, so each
            // account gets its own subfolder and file prefix.
            string validUserName = PathHelper.GetValidStringForFileName(station.UserName.Replace("@", "_").Replace(".", "_"));
            string attachementsPath = Path.Combine(NkeEnvironment.AttachementsDirectory, validUserName);
            
            PathHelper.CreateDirectoriesIfNotExists(
                attachementsPath);

            // With a two-day MaximumHistoryToRead, the first message dated more than two days
            // before now ends the loop.
            DateTime lastMessageServerTime = DateTime.Now - settings.MaximumHistoryToRead;
            bool hasReachedLastMessageServerTime = false;

            for (int i = messageCount - 1; i >= 0; --i)
            {
                MimeMessage mimeMessage = client.GetMessage(i);

                if (mimeMessage.Date < lastMessageServerTime)
                {
                    break;
                }

                foreach (MimeEntity attachement in mimeMessage.Attachments)
                {
                    // The Content-Disposition name wins over the Content-Type name, and
                    // Path.GetFileName drops any directory part so the file stays inside
                    // attachementsPath.
                    string fileName = Path.GetFileName(attachement.ContentDisposition?.FileName ?? attachement.ContentType.Name);

                    if (string.IsNullOrEmpty(fileName))
                    {
                        continue;
                    }

                    fileName = Path.Combine(attachementsPath, fileName);
                    // An existing file stops this attachment loop and, through the flag, the
                    // message loop, so the rest of this message is skipped too.
                    if (File.Exists(fileName))
                    {
                        hasReachedLastMessageServerTime = true;
                        break;
                    }

                    TraceSource.TraceVerbose(SirenesResources.SavingFile.FormatCurrentCulture(Path.GetFileName(fileName)));

                    using (var stream = File.Create(fileName))
                    {
                        // Attached messages are written whole; every other attachment is cast to
                        // MimePart and its content decoded.
                        if (attachement is MessagePart rfc822)
                        {
                            rfc822.Message.WriteTo(stream);
                        }
                        else
                        {
                            var part = (MimePart)attachement;

                            part.Content.DecodeTo(stream);
                        }
                    }

                    string backupFileName = Path.Combine(NkeEnvironment.ProcessDirectory, validUserName + "#" + Path.GetFileName(fileName));
                    File.Copy(fileName, backupFileName, true);
                }

                if (hasReachedLastMessageServerTime)
                {
                    break;
                }
            }

            return attachementsPath;
        }
    }
}
