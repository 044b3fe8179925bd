// A plain stand-in for SQL Server, which can't be had on these machines: it
// listens on 127.0.0.1, speaks as much TDS 7.4 as System.Data.SqlClient uses for
// SqlHelper's jobs, and keeps each database as an SQLite file in a folder.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.SqlServer {
    /// <summary>
    /// Accepts TDS connections on the loopback address.
    /// </summary>
    public sealed class TdsServer : IDisposable {

        #region Constructors

        /// <summary>
        /// Initializes a server.
        /// </summary>
        /// <param name="port">The port to listen on; 0 takes a free one.</param>
        /// <param name="folder">The folder of the database files.</param>
        /// <param name="user">The user name that logs in.</param>
        /// <param name="password">The password of that user.</param>
        public TdsServer(int port, string folder, string user, string password) {
            Directory.CreateDirectory(folder);
            _folder = Path.GetFullPath(folder);
            _user = user;
            _password = password;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        #endregion

        #region Fields

        private readonly TcpListener _listener;

        private readonly string _folder, _user, _password;

        #endregion

        #region Methods

        /// <summary>
        /// Starts listening and serving connections in the background.
        /// </summary>
        /// <returns>The port listened on.</returns>
        public int Start() {
            _listener.Start();
            Task.Run(_accept);
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose() => _listener.Stop();

        private async Task _accept() {
            while (true) {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                client.NoDelay = true;
                // A session blocks on its socket, so it gets a thread of its own.
                new Thread(() => {
                    using (client)
                    using (var session = new TdsSession(client.GetStream(),
                        _folder, _user, _password)) {
                        try { session.Run(); }
                        catch (Exception e) when (e is IOException ||
                            e is EndOfStreamException) { }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Runs the server: --port N (1433), --data FOLDER (data),
        /// --user NAME (sa), --password TEXT (empty).
        /// </summary>
        public static void Main(string[] args) {
            int port = 1433;
            string folder = "data", user = "sa", password = "";
            for (int i = 0; i + 1 < args.Length; i += 2) {
                switch (args[i]) {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": folder = args[i + 1]; break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            using (var server = new TdsServer(port, folder, user, password)) {
                Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, data in {1}",
                    server.Start(), Path.GetFullPath(folder));
                Task.Delay(-1).Wait();
            }
        }

        #endregion
    }
}
