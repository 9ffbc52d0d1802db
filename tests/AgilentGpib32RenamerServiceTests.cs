/*
 * Drives AgilentGpib32RenamerService through its handlers while two pipe clients listen, checking
 * the gpib32 folder's gpib-32.dll and the lines each client gets. PipeClient connects to the
 * service's pipe and reads lines with a timeout, so a missing message fails an assertion rather
 * than hanging the test.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Agilent.TMFramework.Connectivity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal class PipeClient : StreamReader
{
    public PipeClient() : base(Connect())
    {
        // The server takes the client on another thread.
        Thread.Sleep(300);
    }

    private static Stream Connect()
    {
        NamedPipeClientStream pipe = new NamedPipeClientStream(".", CommunicationControl.PIPE_NAME, PipeDirection.In);
        pipe.Connect(5000);
        return pipe;
    }

    /// <summary>Null when no line comes in five seconds.</summary>
    public string NextLine()
    {
        Task<string> line = ReadLineAsync();
        // If no line arrives, Wait returns false after five seconds, so the caller gets null and
        // fails its assertion instead of blocking.
        return line.Wait(5000) ? line.Result : null;
    }
}

public class AgilentGpib32RenamerServiceTests
{
    /// <summary>Calls the handlers as the SCM does.</summary>
    private class ControlledService : AgilentGpib32RenamerService
    {
        public void Run()
        {
            Gpib32ConfigurationMonitorTests.LayFolder();
            OnStart(new string[0]);
            using (PipeClient first = new PipeClient())
            using (PipeClient second = new PipeClient())
            {
                // The test expects command 200 to leave gpib-32.dll as the third party's, and
                // command 214 to set the router and tell both clients.
                OnCustomCommand(200);
                Assert.Equal("vendor A", File.ReadAllText("gpib32/gpib-32.dll"));
                OnCustomCommand(214);
                Assert.StartsWith("AgilentRouterSet|", first.NextLine());
                Assert.StartsWith("AgilentRouterSet|", second.NextLine());
                Assert.Equal("router", File.ReadAllText("gpib32/gpib-32.dll"));

                // A client gone away fails no other.
                first.Dispose();
                OnStop();
                Assert.StartsWith("AgilentRouterUnset|", second.NextLine());
                Assert.Equal("vendor A", File.ReadAllText("gpib32/gpib-32.dll"));
            }
        }
    }

    [Fact]
    public void CommandsMoveTheFilesAndTellEveryClient()
    {
        new ControlledService().Run();
    }
}
