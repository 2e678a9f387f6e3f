/*
 * Tests UpdateClient against node servers that serve a temporary updates folder, while the client
 * works in a sibling client folder. Write lays out the served files, and Log builds an
 * UpdateLog.xml listing with names, sizes and one fixed time. Update runs StartUpdate and collects
 * every progress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BelnoRix;
using Xunit;
using RST = BelnoRix.UpdateClient.RST_GetUpdateList;

namespace Tests
{
    // UpdateClient works in the current directory: each test runs in its own temporary folder.
    public class UpdateClientTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor changes directory, so this holds the
        /// directory that Dispose restores.
        /// </summary>
        string oldDir = Directory.GetCurrentDirectory();
        string dir = Directory.CreateTempSubdirectory().FullName;
        string updates;

        public UpdateClientTests()
        {
            updates = Path.Combine(dir, "updates");
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(dir, "client")).FullName);
        }

        public void Dispose()
        {
            // Leaves the client folder first, so the current directory is not inside the tree
            // being deleted.
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(dir, true);
        }

        void Write(string name, string text)
        {
            string path = Path.Combine(updates, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static string Log(params (string name, int size)[] files)
        {
            string xml = "<files>";
            foreach ((string name, int size) in files)
            {
                // Every entry gets the same time, which DownloadsWhatDiffers compares with the
                // last write times of the downloaded files.
                xml += $"<file><name>{name}</name><size>{size}</size><time>2024-05-01 10:00:00</time></file>";
            }
            return xml + "</files>";
        }

        Host Serve(out string url)
        {
            int port = Host.FreePort();
            url = $"http://127.0.0.1:{port}/";
            Host http = new Host(Host.Stubs + "/node_modules/.bin/http-server", $"{updates} -p {port} -a 127.0.0.1");
            // Blocks until http-server reports it is listening, so the first request does not race
            // its startup.
            http.WaitFor("Available on");
            return http;
        }

        static List<(int, int)> Update(UpdateClient client)
        {
            List<(int, int)> calls = new List<(int, int)>();
            Task start = Task.Run(() => client.StartUpdate((entire, part) => calls.Add((entire, part))));
            // Needs both the StartUpdate task to be done and isUpdate to be false within 20 s, or
            // the test fails.
            Assert.True(SpinWait.SpinUntil(() => start.IsCompleted && !client.isUpdate, 20000));
            return calls;
        }

        [Fact]
        public void ListsProjectFolders()
        {
            Directory.CreateDirectory(Path.Combine(updates, "p1"));
            Directory.CreateDirectory(Path.Combine(updates, "p2"));
            int port = Host.FreePort();
            using Host ftp = new Host("node", $"{Host.Stubs}/ftp-server.js {updates} {port}");
            ftp.WaitFor("port");
            string[] list = UpdateClient.GetProjectList($"ftp://127.0.0.1:{port}/");
            // Sorted so the check does not depend on the server's listing order.
            Array.Sort(list);
            Assert.Equal(new[] { "p1", "p2" }, list);
            // A port with nothing listening gives null rather than an exception.
            Assert.Null(UpdateClient.GetProjectList($"ftp://127.0.0.1:{Host.FreePort()}/"));
        }

        [Fact]
        public void DownloadsWhatDiffers()
        {
            Write("proj/a.txt", "hello");
            Write("proj/sub/b.txt", "world");
            Write("proj/empty.txt", "");
            // Sizes match the contents: "hello" and "world" are 5 bytes each, and empty.txt is 0.
            Write("proj/UpdateLog.xml", Log(("empty.txt", 0), ("a.txt", 5), ("sub/b.txt", 5)));
            using Host http = Serve(out string url);
            UpdateClient client = new UpdateClient();
            Assert.Equal(RST.SUCCESS, client.GetUpdateList(url, "proj"));
            Assert.Equal((100, 100), Update(client)[^1]);
            Assert.Equal("hello", File.ReadAllText("Program/a.txt"));
            Assert.Equal("world", File.ReadAllText("Program/sub/b.txt"));
            // Downloaded files, the zero-byte one included, take the logged time as their last
            // write time.
            Assert.Equal(DateTime.Parse("2024-05-01 10:00:00"), File.GetLastWriteTime("Program/sub/b.txt"));
            Assert.Equal(DateTime.Parse("2024-05-01 10:00:00"), File.GetLastWriteTime("Program/empty.txt"));

            client = new UpdateClient();
            Assert.Equal(RST.SUCCESS, client.GetUpdateList(url, "proj"));
            // A second run against unchanged files reports only the single final (100, 100).
            Assert.Equal(new[] { (100, 100) }, Update(client));

            // Appending "!" makes a.txt 6 bytes against the logged 5, and the next update must
            // bring back "hello".
            File.AppendAllText("Program/a.txt", "!");
            client = new UpdateClient();
            client.GetUpdateList(url, "proj");
            Update(client);
            Assert.Equal("hello", File.ReadAllText("Program/a.txt"));
        }

        [Fact]
        public void FailsOnNetworkXmlAndMissingFilesAndKeepsNamesInProgram()
        {
            UpdateClient client = new UpdateClient();
            Assert.Equal(RST.FAIL_NETWORK, client.GetUpdateList($"http://127.0.0.1:{Host.FreePort()}/", "proj"));
            Write("bad/UpdateLog.xml", "not xml");
            Write("out/UpdateLog.xml", Log(("../x", 5)));
            Write("x", "hello");
            Write("gone/a.txt", "hello");
            Write("gone/UpdateLog.xml", Log(("missing.txt", 5), ("a.txt", 5)));
            using Host http = Serve(out string url);
            Assert.Equal(RST.FAIL_XMLFORMAT, client.GetUpdateList(url, "bad"));
            client = new UpdateClient();
            // The "../x" entry points outside Program, yet the run reports success with one (100,
            // 100) call and leaves no x in the client folder.
            Assert.Equal(RST.SUCCESS, client.GetUpdateList(url, "out"));
            Assert.Equal(new[] { (100, 100) }, Update(client));
            Assert.False(File.Exists("x"));
            client = new UpdateClient();
            // missing.txt has no file on the server, and the test checks that a.txt is still
            // downloaded.
            Assert.Equal(RST.SUCCESS, client.GetUpdateList(url, "gone"));
            Update(client);
            Assert.Equal("hello", File.ReadAllText("Program/a.txt"));
        }
    }
}
