/*
 * Runs SimpleSmptClient.Main in-process against one loopback SMTP stub per test class and checks
 * either the saved message or the exit code. StubFixture picks a port, starts the stub with login
 * "me" and password "secret", and waits for it to listen. The tests share the stub's folder, so
 * each send is matched to the one .eml file that appeared during it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SmptClient
{
    /// <summary>
    /// One stand-in SMTP server for the test class, on a free loopback port and a new folder.
    /// </summary>
    public class StubFixture
    {
        public readonly int Port;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public StubFixture()
        {
            // Binding port 0 lets the system choose a free port, which is read and released for
            // the stub to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // SmtpStub.Main keeps running while the server serves, so it runs on a task that is
            // not awaited.
            Task.Run(() => SmtpStub.Main(new string[] { Port.ToString(), "me", "secret", Folder }));
            // Waits up to 10000 ms for the port to appear among active listeners; SpinUntil
            // returns false on timeout and the constructor still returns.
            SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == Port), 10000);
        }
    }

    public class SimpleSmptClientTests : IClassFixture<StubFixture>
    {
        private readonly StubFixture stub;

        public SimpleSmptClientTests(StubFixture stub)
        {
            this.stub = stub;
        }

        private string[] Args(string attachment, string recipients)
        {
            // The login and password match the credentials the fixture gives the stub.
            return new string[] { "localhost", stub.Port.ToString(), "me@example.com", "me", "secret", "false", attachment, "Hi", "[Hello]", recipients };
        }

        // Sends, expects exit 0 and returns the one new .eml.
        private string Send(string attachment, string recipients)
        {
            string[] before = Directory.GetFiles(stub.Folder, "*.eml");
            Assert.Equal(0, SimpleSmptClient.Main(Args(attachment, recipients)));
            // Single throws unless exactly one new file appeared, so a send that stored no message
            // or stored two fails here.
            return File.ReadAllText(Directory.GetFiles(stub.Folder, "*.eml").Except(before).Single());
        }

        [Fact]
        public void SendsFolderToEachRecipient()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
            // Despite the double space between the recipients, both addresses must appear in the
            // message.
            string mail = Send(folder, "[x@example.com  y@example.com]");
            Assert.Contains("x@example.com", mail);
            Assert.Contains("y@example.com", mail);
            Assert.Contains("name=a.txt", mail);
            Assert.Contains("name=b.txt", mail);
            // The body is given as "[Hello]", but only the base64 of "Hello", without brackets, is
            // looked for.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Hello")), mail);
        }

        [Fact]
        public void AttachesSingleFile()
        {
            // GetTempFileName creates an empty file, so the attachment has no content.
            string file = Path.GetTempFileName();
            Assert.Contains("name=" + Path.GetFileName(file), Send(file, "[x@example.com]"));
        }

        [Fact]
        public void UnstoredMessageExitsFour()
        {
            // With the folder gone, SaveAsync fails to write the file, and the client is expected
            // to return 4.
            Directory.Delete(stub.Folder, true);
            int ret = SimpleSmptClient.Main(Args("", "[x@example.com]"));
            // The folder is recreated before the assertion, so a failed assertion leaves it in
            // place for the other tests.
            Directory.CreateDirectory(stub.Folder);
            Assert.Equal(4, ret);
        }

        // Each row changes one argument of a good send; index 10 drops the last argument.
        [Theory]
        [InlineData(10, null, 1)]
        [InlineData(1, "1", 2)]
        [InlineData(4, "wrong", 3)]
        [InlineData(1, "x", 5)]
        [InlineData(5, "true", 5)]
        [InlineData(9, "x", 6)]
        [InlineData(2, null, 7)]
        public void ExitCodeTellsFailure(int index, string value, int expected)
        {
            string[] args = Args("", "[x@example.com]");
            // For example, the row (1, "1", 2) sets the port argument to "1" and expects exit code
            // 2.
            if (index < args.Length)
            {
                args[index] = value;
            }
            else
            {
                // Shrinking the array from 10 to 9 elements removes the recipients at index 9.
                Array.Resize(ref args, 9);
            }
            Assert.Equal(expected, SimpleSmptClient.Main(args));
        }
    }
}
