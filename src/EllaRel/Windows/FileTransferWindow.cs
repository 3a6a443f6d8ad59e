/*
 * Provides a window for copying files to and from a remote computer through `client.Remote("file",
 * …)` requests, moving 256 KiB chunks as Base64. Both buttons go through `Run`, which keeps them
 * disabled while a transfer is under way and shows any error in the status line.
 * `SendClipboardFiles` and `ReceiveClipboardFiles` use the same `Upload` and `Download` paths, but
 * their errors reach the caller instead of the window. Every request reads the session id again,
 * so a connection that has ended stops the transfer at its next chunk. With hash checking on, the
 * SHA-256 of the whole file must match at both ends.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace EllaRel.Windows
{
    public class FileTransferWindow : Window
    {
        /// <summary>
        /// Each upload chunk carries at most 262,144 bytes, and each download asks for this many
        /// bytes. A 600,000-byte file therefore takes three requests: 262,144, then 262,144, then
        /// 75,712 bytes.
        /// </summary>
        private const int Chunk = 256 * 1024;
        private readonly Client client;
        /// <summary>
        /// This is called before every request, and a null result makes `Request` throw an
        /// `IOException`.
        /// </summary>
        private readonly Func<string> sessionId;
        /// <summary>
        /// When true, an upload sends the file's hash with its last chunk, and a download is kept
        /// only if its hash matches the last one the remote sent.
        /// </summary>
        private readonly bool verifyHashes;
        private readonly Button send, receive;
        private readonly ProgressBar progress;
        private readonly TextBlock status;

        public FileTransferWindow(Client api, Func<string> session, string computerName, bool verifyHashes)
        {
            Ui.Apply(this);
            client = api;
            sessionId = session;
            this.verifyHashes = verifyHashes;
            Title = "File transfer · " + computerName;
            Width = 470;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Ui.Brush("#EFF6FC");
            Foreground = Ui.Ink;
            StackPanel panel = new StackPanel { Margin = new Thickness(24) };
            Content = panel;
            panel.Children.Add(Ui.Text("Send files to " + computerName, 13));
            send = Ui.Button("Choose files to send…");
            panel.Children.Add(send);
            panel.Children.Add(Ui.Text("Receive a file into Downloads · path on the remote computer", 13));
            // Kept left-to-right so that paths read correctly even when `Ui.Apply` gives the
            // window another flow direction.
            TextBox remotePath = new TextBox { FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 6, 0, 4) };
            panel.Children.Add(remotePath);
            receive = Ui.Button("Receive file");
            panel.Children.Add(receive);
            // `Maximum` is 1 because `Progress` sets `Value` to the fraction done, from 0 to 1.
            progress = new ProgressBar { Height = 8, Maximum = 1, Margin = new Thickness(0, 14, 0, 8) };
            panel.Children.Add(progress);
            status = Ui.Text("", 13);
            panel.Children.Add(status);
            // Files are sent one after another in the dialog's order. The first failure ends the
            // loop, so any later files are not sent. Cancelling the dialog changes nothing.
            send.Click += async (object sender, RoutedEventArgs args) => {
                OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Title = Title };
                if (dialog.ShowDialog(this) != true) return;
                await Run(async () => {
                    // `Progress` overwrites the status during each upload, and this line then
                    // replaces it with the remote path where the file was stored.
                    foreach (string path in dialog.FileNames) status.Text = "Sent " + Path.GetFileName(path) + " to " + await Upload(path);
                });
            };
            receive.Click += async (object sender, RoutedEventArgs args) => {
                string path = remotePath.Text.Trim();
                if (path.Length == 0) { status.Text = "Enter the path of a file on the remote computer."; return; }
                // The file is saved under the Downloads folder of the user profile. `Download`
                // picks a free name in that folder.
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                await Run(async () => status.Text = "Saved " + await Download(path, downloads));
            };
            L.Apply(this);
        }

        /// <summary>
        /// The upload runs first, and only if every upload succeeds is one clipboard request sent
        /// with the remote paths, in the same order. Errors are thrown to the caller, and the
        /// buttons are not disabled meanwhile.
        /// </summary>
        public async Task SendClipboardFiles(string[] localPaths)
        {
            List<string> remote = new List<string>();
            foreach (string path in localPaths) remote.Add(await Upload(path));
            await Request(new FileRequest { operation = "clipboard", paths = remote.ToArray() });
        }

        /// <summary>
        /// Each call creates a new folder under the temp path, so files with the same name from
        /// different calls cannot collide. The local paths come back in the order of `remotePaths`.
        /// </summary>
        public async Task<string[]> ReceiveClipboardFiles(string[] remotePaths)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Connect-" + Guid.NewGuid().ToString("N"))).FullName;
            List<string> local = new List<string>();
            foreach (string path in remotePaths) local.Add(await Download(path, folder));
            return local.ToArray();
        }

        private async Task Run(Func<Task> transfer)
        {
            // Disabling both buttons stops the user from starting a second transfer before this
            // one ends.
            send.IsEnabled = receive.IsEnabled = false;
            try { await transfer(); }
            catch (Exception ex) { status.Text = "The transfer stopped. " + ex.Message; }
            finally { send.IsEnabled = receive.IsEnabled = true; }
        }

        /// <summary>
        /// Sends one file request and returns the remote's file answer. It throws an `IOException`
        /// if there is no session, if the reply state is not `"active"`, or if the answer carries a
        /// different request id.
        /// </summary>
        private async Task<FileRequest> Request(FileRequest request)
        {
            string id = sessionId();
            if (id == null) throw new IOException("The connection is not active.");
            // Using a new id for each call is what lets the check below reject an answer meant for
            // another request.
            request.requestId = Guid.NewGuid().ToString("N");
            Reply reply = await client.Remote("file", id, new Dictionary<string, object> { { "request", request } });
            if (reply.state != "active") throw new IOException(reply.reason ?? "The connection is not active.");
            if (reply.file == null || reply.file.requestId != request.requestId) throw new IOException("The remote computer sent an unexpected file reply.");
            return reply.file;
        }

        /// <summary>
        /// Sends the file in chunks under a new transfer id. The remote answers with the offset it
        /// has stored, and the next chunk is read from that offset. The method returns the path the
        /// remote reports once the stored offset equals the file size.
        /// </summary>
        private async Task<string> Upload(string path)
        {
            string name = Path.GetFileName(path), transfer = Guid.NewGuid().ToString("N");
            // The whole-file hash is computed on the thread pool before the upload starts, which
            // keeps the window responsive.
            string hash = verifyHashes ? await Task.Run(() => Hash(path)) : null;
            using (FileStream input = File.OpenRead(path))
            {
                long size = input.Length, offset = 0;
                byte[] buffer = new byte[Chunk];
                while (true)
                {
                    // The position is set from the remote's offset, not from the bytes just read,
                    // so the next chunk starts wherever the remote says it stopped.
                    input.Position = offset;
                    // For an empty file, this reads 0 bytes. One request is still sent, with empty
                    // data and the hash attached, because 0 + 0 == size.
                    int read = await input.ReadAsync(buffer, 0, (int)Math.Min(Chunk, size - offset));
                    FileRequest answer = await Request(new FileRequest { operation = "upload", transferId = transfer, name = name, size = size, offset = offset, data = Convert.ToBase64String(buffer, 0, read), sha256 = offset + read == size ? hash : null });
                    // The reply is rejected if it names another transfer, claims more than the
                    // size, or fails to move forward before the end. For an empty file, an offset
                    // of 0 passes because `offset < size` is false.
                    if (answer.transferId != transfer || answer.offset > size || answer.offset <= offset && offset < size) throw new IOException("The remote computer did not accept " + name + ".");
                    offset = answer.offset;
                    Progress(name, offset, size);
                    if (offset == size) return answer.path ?? throw new IOException("The remote computer did not store " + name + ".");
                }
            }
        }

        /// <summary>
        /// Writes the file to `target` + ".part", chunk by chunk, and takes the size from every
        /// reply. The part file is moved to the target only after the length check and the optional
        /// hash check pass. The `finally` block deletes any part file that is left behind after a
        /// failure.
        /// </summary>
        private async Task<string> Download(string remotePath, string folder)
        {
            string name = Path.GetFileName(remotePath);
            // A path ending in a separator gives an empty name and is refused here.
            if (string.IsNullOrEmpty(name)) throw new IOException("Enter the path of a file on the remote computer.");
            string target = Path.Combine(folder, name);
            // If "report.pdf" exists, the next names tried are "report (2).pdf", then "report
            // (3).pdf", and so on.
            for (int copy = 2; File.Exists(target); copy++) target = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + copy + ")" + Path.GetExtension(name));
            string part = target + ".part";
            try
            {
                long offset = 0, size;
                string hash = null;
                // `CreateNew` throws if the part file already exists, so an existing part file is
                // never overwritten.
                using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write))
                {
                    do
                    {
                        FileRequest answer = await Request(new FileRequest { operation = "download", path = remotePath, offset = offset, length = Chunk });
                        // A missing `data` field is treated as an empty chunk.
                        byte[] data = Convert.FromBase64String(answer.data ?? "");
                        size = answer.size;
                        // The answer must start at the requested offset and must not run past the
                        // size. An empty chunk before the end is refused, because the loop would
                        // otherwise never finish. For a zero-length file, 0 bytes at offset 0
                        // passes and the loop ends.
                        if (answer.offset != offset || offset + data.Length > size || data.Length == 0 && offset < size) throw new IOException("The remote computer sent an invalid part of " + name + ".");
                        // Keeps the last hash the remote sent. If none was ever sent and
                        // `verifyHashes` is true, the comparison below fails and the file is not
                        // kept.
                        hash = answer.sha256 ?? hash;
                        await output.WriteAsync(data, 0, data.Length);
                        offset += data.Length;
                        Progress(name, offset, size);
                    } while (offset < size);
                }
                // The length is read after the `using` block has closed the stream, so every
                // written byte is counted.
                if (new FileInfo(part).Length != size || verifyHashes && hash != await Task.Run(() => Hash(part))) throw new IOException(name + " did not arrive intact and was not kept.");
                File.Move(part, target);
                return target;
            }
            finally { if (File.Exists(part)) File.Delete(part); }
        }

        private void Progress(string name, long done, long total)
        {
            // A zero total shows a full bar. Otherwise, 131,072 of 262,144 bytes gives a value of
            // 0.5, shown as "50%".
            progress.Value = total == 0 ? 1 : (double)done / total;
            status.Text = name + " · " + (int)(progress.Value * 100) + "%";
        }

        private static string Hash(string path)
        {
            // Returns the SHA-256 as 64 lowercase hex digits. The dashes from `BitConverter` are
            // removed before lowercasing.
            using (FileStream file = File.OpenRead(path)) using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
    }
}
