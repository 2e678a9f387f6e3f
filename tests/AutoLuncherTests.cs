/*
 * Starts the node command server, then the launcher with the stubs folder first on its PATH, and
 * drives the launcher through lines written to the server's standard input.
 */
using System;
using Xunit;

namespace Tests
{
    public class AutoLuncherTests
    {
        [Fact]
        public void ShutsDownOnOnAndRestartsOnRe()
        {
            int port = Host.FreePort();
            using Host server = new Host("node", $"{Host.Stubs}/command-server.js {port}");
            server.WaitFor("port");
            using Host luncher = new Host("dotnet", $"{AppContext.BaseDirectory}AutoLuncher.dll 127.0.0.1 {port}", Host.Stubs);
            server.WaitFor("connected");
            server.Send("hello");
            server.Send("on");
            // Empty means the launcher printed no other line before the one naming the shutdown
            // command.
            Assert.Empty(luncher.WaitFor("shutdown.exe -s"));
            server.Send("re");
            Assert.Empty(luncher.WaitFor("shutdown.exe -r"));
        }
    }
}
