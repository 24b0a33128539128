using SyncLauncherLibrary;
using SyncNetWork;
using SyncNetWork.Client;
using SyncNetWork.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SyncTests
{
    /// <summary>
    /// A server and a client network object in one process, on loopback.
    /// </summary>
    public class NetWorkTests
    {
        /// <summary>
        /// This is the limit for each wait on a protocol step. WaitOne returns false after it,
        /// which turns a hang into a failed assertion.
        /// </summary>
        public static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

        static NetWorkTests()
        {
            // The setting is made in the static constructor, so it is in place before any test
            // builds a network object.
            Environment.SetEnvironmentVariable(NetworkInterfaceHelper.BroadcastSetting, "127.0.0.1");
        }

        /// <summary>
        /// Starts the server, then, as on a network where the server PC runs first, makes and starts
        /// the client, whose answer to the server's question is spoiled first where wrongAnswer is set.
        /// </summary>
        static ClientNetWork Pair(ServerNetWork server, Guid clientID, bool wrongAnswer, Action<ClientNetWork> hook)
        {
            server.Start();
            var client = new ClientNetWork(clientID, (byte)SyncModel.PlatformType.NotebookPBDui, 0);
            client.ReceiveQuestion += (s, e) =>
            {
                if (wrongAnswer)
                    QuestionAnswer.AddAnswer(e.AuthGuid, 0);
                client.SendAnswer(e.AuthGuid, "CLIENT-PC");
            };
            // The hook runs before Start, so the test's handlers are attached before any packet
            // can arrive.
            hook(client);
            client.Start();
            return client;
        }

        [Fact]
        public void ClientPairsWithServerAndFilesTravelOverFtp()
        {
            Guid clientID = Guid.NewGuid();
            var server = new ServerNetWork(Guid.NewGuid(), 64, 0);
            ClientNetWork client = null;
            string pin = null, serverMac = null, group = null;
            bool? auth = null;
            // s15 is set when authentication completes, the end of pairing; s31 is set when the
            // FTP account reaches the client.
            var s15 = new ManualResetEvent(false);
            var s31 = new ManualResetEvent(false);
            server.ReceiveAnswerEvent += (s, e) =>
            {
                // The server replies in this order: PIN, then group, device and MAC, then success.
                // The checks after s15 rely on the client having handled the first two before
                // AuthCompleted.
                server.SendPinCode(e.AuthGuid, "4321");
                // The server's user has read the PIN to the client: S14, then S15.
                server.SendGroupAndDeviceName(e.AuthGuid, "Family", "Laptop", "AABBCCDDEEFF");
                server.AuthSuccess(e.AuthGuid, true);
            };
            string serverMusic = TestFolders.Make(), clientMusic = TestFolders.Make(), serverPhoto = TestFolders.Make();
            try
            {
                client = Pair(server, clientID, false, c =>
                {
                    c.ReceivePinCodeEvent += (s, e) => pin = e.PinCode;
                    c.ReceiveGroupInfoEvent += (s, e) => { group = e.GroupName; serverMac = e.MACAddress; };
                    c.AuthCompletedEvent += (s, e) => { auth = e.AuthSucces; s15.Set(); };
                    // The client answers S41 with its machine state, agreeing to sync with only
                    // music switched on; the flags follow the order contact, calendar, favorite,
                    // music, photo, video, folder.
                    c.RecieveServerSyncRequesEvent += (s, e) => c.SendMachineState(e.guid, true, new RecieveSyncRequestEventArgs(e.guid, true, false, false, false, true, false, false, false));
                    c.RecieveS31Event += (s, e) => s31.Set();
                });
                Assert.True(s15.WaitOne(Patience), "no S15");
                Assert.Equal("4321", pin);
                Assert.Equal("Family", group);
                Assert.Equal("AABBCCDDEEFF", serverMac);
                Assert.True(auth);

                // A sync that the server starts: S41, C41, then S31 with the FTP account.
                server.RecieveClientConfEvent += (s, e) =>
                {
                    // Only Music and Picture folders are served. FTP is started before the account
                    // is sent, so the account works as soon as the client has it.
                    server.CreateFtp(new Dictionary<object, string> { { ItemType.Music, serverMusic }, { ItemType.Picture, serverPhoto } });
                    server.FTPStart();
                    server.SendFtpAccountAndPW(e.guid);
                };
                client.homeMusicPath = clientMusic;
                // BeginSync only reports that the request went out; C41 and S31 follow on other
                // threads, which is why the test waits on s31.
                Assert.True(server.BeginSync(clientID, true));
                Assert.True(s31.WaitOne(Patience), "no S31");

                string local = Path.Combine(clientMusic, "song.mp3");
                File.WriteAllText(local, "la la la");
                // The remote name uses a backslash, yet the file lands in an Album subfolder on
                // the server, so the separator is mapped to a folder level.
                Assert.True(client.SendData("Album\\song.mp3", local, ItemType.Music, FileOPMode.Upload));
                Assert.Equal("la la la", File.ReadAllText(Path.Combine(serverMusic, "Album", "song.mp3")));

                File.WriteAllText(Path.Combine(serverMusic, "other.mp3"), "do re mi");
                string back = Path.Combine(clientMusic, "Other", "other.mp3");
                // The Other folder was never made, so a successful read shows the download created
                // it.
                Assert.True(client.SendData("other.mp3", back, ItemType.Music, FileOPMode.DownLoad));
                Assert.Equal("do re mi", File.ReadAllText(back));

                // A delete needs no local file, so null is passed.
                Assert.True(client.SendData("other.mp3", null, ItemType.Music, FileOPMode.Delete));
                Assert.False(File.Exists(Path.Combine(serverMusic, "other.mp3")));

                // Another kind, then the first kind again: its client connects anew.
                Assert.True(client.SendData("photo.jpg", local, ItemType.Picture, FileOPMode.Upload));
                Assert.True(File.Exists(Path.Combine(serverPhoto, "photo.jpg")));
                Assert.True(client.SendData("again.mp3", local, ItemType.Music, FileOPMode.Upload));
                Assert.True(File.Exists(Path.Combine(serverMusic, "again.mp3")));

                // This uses the server's real user name with a wrong password. The upload must
                // fail and leave no file behind.
                var intruder = new FTPClients("127.0.0.1", server.FTPUserName, "wrong-pass", new[] { clientMusic, clientMusic, clientMusic, clientMusic, clientMusic });
                Assert.False(intruder.Upload("intruder.mp3", local, ItemType.Music));
                Assert.False(File.Exists(Path.Combine(serverMusic, "intruder.mp3")));
                intruder.Stop();

                // The server ends its run by stopping FTP; the client's connection then ends at once.
                server.FTPStop();
                // StopFTP is timed after the server's FTP is already down, so a wait for a dead
                // connection longer than five seconds fails the test.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                client.StopFTP();
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "StopFTP took " + watch.Elapsed);
            }
            finally
            {
                // The client is null if Pair threw. Both sides are stopped in finally so no
                // listener is left open for later tests.
                if (client != null)
                    client.Stop();
                server.Stop();
            }
        }

        /// <summary>
        /// A session's receive loop on one end of a loopback connection, its exceptions kept.
        /// </summary>
        static TCPSession StartSession(TcpListener listener, out Socket peer, out Thread receiver, List<Exception> errors)
        {
            // This connects to the listener's port; AcceptSocket gives back the far end as peer,
            // while the session wraps the near end.
            var tc = new TcpClient();
            tc.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            peer = listener.AcceptSocket();
            var session = new TCPSession(tc.Client, new PackHead(64, Guid.NewGuid(), 0), Commands.ClientInitial);
            // Exceptions on this thread would never reach the test, so they are collected in
            // errors and checked at the end. Making it a background thread keeps a stuck loop from
            // holding the process open.
            receiver = new Thread(() => { try { session.Receive(); } catch (Exception ex) { errors.Add(ex); } });
            receiver.IsBackground = true;
            receiver.Start();
            return session;
        }

        [Fact]
        public void SessionEndsWhenThePeerOrTheSessionCloses()
        {
            // Port 0 lets the system choose a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var errors = new List<Exception>();
            Socket peer;
            Thread receiver;
            try
            {
                // The peer closes normally: the session ends at once and reports the failed socket.
                TCPSession session = StartSession(listener, out peer, out receiver, errors);
                bool failed = false;
                session.SocketFailEvent += (s, e) => failed = true;
                // Shutdown before Close ends the stream in order, which the session's receive loop
                // must see as the end of the connection.
                peer.Shutdown(SocketShutdown.Both);
                peer.Close();
                Assert.True(receiver.Join(TimeSpan.FromSeconds(5)), "the closed connection went unnoticed");
                Assert.True(failed);

                // The session is closed while its loop runs: the loop ends without an exception.
                session = StartSession(listener, out peer, out receiver, errors);
                // The pause lets the receive thread block in its read, so Close hits a loop that
                // is already waiting.
                Thread.Sleep(200);
                session.Close();
                Assert.True(receiver.Join(TimeSpan.FromSeconds(5)));
                peer.Close();
                // Both sessions share errors, so this shows neither loop threw.
                Assert.Empty(errors);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ServerKeepsAcceptingAfterASubscriberThrows()
        {
            // A throwaway listener on port 0 finds a free port, then stops so TCPServer can bind
            // that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new TCPServer(port);
            int calls = 0;
            var second = new ManualResetEvent(false);
            server.ReceiveTCPEvent += (s, e) =>
            {
                // Interlocked keeps the count right if calls come on different threads; only the
                // first call throws.
                if (Interlocked.Increment(ref calls) == 1)
                    throw new IOException("the first subscriber call fails");
                second.Set();
            };
            server.Start();
            try
            {
                // The first connection opens and closes at once to set off the throwing call. The
                // second stays open while the test waits for it to be handled.
                using (new TcpClient("127.0.0.1", port)) { }
                using (new TcpClient("127.0.0.1", port))
                    Assert.True(second.WaitOne(TimeSpan.FromSeconds(5)), "the second connection was not accepted");
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void WrongAnswerIsRefused()
        {
            var server = new ServerNetWork(Guid.NewGuid(), 64, 0);
            ClientNetWork client = null;
            var question = new ManualResetEvent(false);
            var accepted = new ManualResetEvent(false);
            // accepted is set only when the server raises ReceiveAnswerEvent for an answer.
            server.ReceiveAnswerEvent += (s, e) => accepted.Set();
            try
            {
                // The hook's handler is added after Pair's, and handlers run in the order they
                // were added, so question is set after the spoiled answer has gone out.
                client = Pair(server, Guid.NewGuid(), true, c => c.ReceiveQuestion += (s, e) => question.Set());
                Assert.True(question.WaitOne(Patience), "no S12 question");
                // If no answer event comes within three seconds, the answer counts as refused.
                Assert.False(accepted.WaitOne(TimeSpan.FromSeconds(3)));
            }
            finally
            {
                if (client != null)
                    client.Stop();
                server.Stop();
            }
        }
    }
}
