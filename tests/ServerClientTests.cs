/*
 * Tests ServerClient's HTTP calls against a local FaxServer and a bare TCP listener. The static
 * synchronous call is checked first without a login, then after FaxServer.Login, to show that the
 * session made by the login carries over to later calls. The instance calls are checked for a
 * normal answer, for a timeout, for a cancel from another thread, and for a reply whose body is
 * not well-formed XML. Each outcome is read from the Response the call leaves behind.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BlastingFaxClient;
using Xunit;

namespace BlastingFaxService.Tests
{
    public class ServerClientTests
    {
        [Fact]
        public void SynchronousCallReadsTheAnswerAndKeepsTheSessionCookie()
        {
            using (new FaxServer())
            {
                ResponseData response = null;
                // With no login yet, the call still returns true: a 401 with "Not logged in" is a
                // well-formed answer, not a failed call.
                Assert.True(ServerClient.ExecuteHttpCommandXml(ServerClient.ServerCommand.GetFaxModems, "", 8000, ref response));
                Assert.Equal("401", response.StatusCode);
                Assert.Equal("Not logged in", response.Message);

                Assert.Equal("200", FaxServer.Login().StatusCode);
                Assert.True(ServerClient.ExecuteHttpCommandXml(ServerClient.ServerCommand.GetFaxModems, "", 8000, ref response));
                Assert.Equal("200", response.StatusCode);
                Assert.Contains("<port>FOIP03.001</port>", Encoding.UTF8.GetString(response.Content));
            }
        }

        [Fact]
        public void AsynchronousCallReadsTheAnswerInTheSession()
        {
            using (FaxServer server = new FaxServer())
            {
                FaxServer.Login();
                // The sender name is given XML special characters so the answer below shows they
                // come back escaped.
                server.EditData("Pat Sender", "Pat & Co <Sender>");
                ServerClient client = new ServerClient();
                client.AsyncExecuteHttpCommandXml(ServerClient.ServerCommand.MonitorChanged, "", 20000);
                Assert.Equal("200", client.Response.StatusCode);
                Assert.Equal("OK", client.Response.Message);
                // "&" becomes "&amp;", "<" becomes "&lt;" and ">" becomes "&gt;" inside the
                // senderfullname element.
                Assert.Contains("<senderfullname>Pat &amp; Co &lt;Sender&gt;</senderfullname>", Encoding.UTF8.GetString(client.Response.Content));
            }
        }

        [Fact]
        public void AsynchronousCallTimesOutAndIsCancelled()
        {
            using (new FaxServer())
            {
                FaxServer.Login();
                ServerClient client = new ServerClient();
                // A 1000 ms limit ends the call first, which marks the answer cancelled with code
                // 708.
                client.AsyncExecuteHttpCommandXml(ServerClient.ServerCommand.MonitorChanged, "", 1000);
                Assert.True(client.Response.IsCanceld);
                Assert.Equal("708", client.Response.StatusCode);

                // Cancel fires 500 ms into a call allowed 20 seconds, so the user abort, not the
                // timeout, ends this one.
                new Thread(() => { Thread.Sleep(500); client.Cancel(); }).Start();
                client.AsyncExecuteHttpCommandXml(ServerClient.ServerCommand.MonitorChanged, "", 20000);
                // Cancel marks the answer once the abort has returned, which may be after the call did.
                Assert.True(FaxServer.Wait(() => client.Response.StatusCode == "707", 5));
                // Unlike the timeout, a user abort leaves IsCanceld false and carries code 707
                // instead.
                Assert.False(client.Response.IsCanceld);
                Assert.Equal("User abort", client.Response.Message);
            }
        }

        [Fact]
        public void AsynchronousCallEndsWhenTheAnswerIsNotXml()
        {
            // Port 0 lets the system choose a free port; the URL below is built from the one it
            // picked.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ServerClient.ServerUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(() =>
            {
                using (TcpClient connection = listener.AcceptTcpClient())
                {
                    NetworkStream stream = connection.GetStream();
                    // The request is read once and never parsed; the listener answers whatever was
                    // sent.
                    stream.Read(new byte[4096], 0, 4096);
                    // The body is exactly 43 bytes, matching Content-Length, but the BlastingFax
                    // element is never closed, so the body is not well-formed XML.
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: 43\r\nConnection: close\r\n\r\n<BlastingFax Version=\"1.0\"><Code>200</Code>");
                    stream.Write(answer, 0, answer.Length);
                }
            });
            ServerClient client = new ServerClient();
            client.AsyncExecuteHttpCommandXml(ServerClient.ServerCommand.RunSchedule, "", 5000);
            listener.Stop();
            // The unparseable answer leaves StatusCode empty rather than taking the 200 in the
            // Code element or the HTTP status.
            Assert.Equal("", client.Response.StatusCode);
        }
    }
}
