/*
 * Each test runs the built heysnarl.dll as a child dotnet process and checks what it prints and
 * its exit status. The child gets LD_LIBRARY_PATH pointing at a stubs folder and USER32_WINDOWS
 * pointing at a temporary folder, where a window stands as a socket file. Snarl binds the socket
 * named "Snarl" before Run starts the child, so the program can find the window. The socket's task
 * records the 16-byte header and the payload, then sends back a 4-byte answer. Dispose deletes the
 * folder and any socket left in it.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace heysnarl.Tests
{
    // Each test runs the built program as its users do, in a fresh folder of windows. Exit
    // statuses on Linux are the code's low 8 bits.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        readonly string windows = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(windows, true);

        (string output, int status, int id) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "heysnarl.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // Climbs four folders up from the build output to the stubs folder, so the child loads
            // its native libraries from there.
            start.Environment["LD_LIBRARY_PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            start.Environment["USER32_WINDOWS"] = windows;
            using Process process = Process.Start(start);
            // Reading all output before WaitForExit keeps a full pipe from stalling the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // The process id is returned because tests expect it as the message's wParam.
            return (output, process.ExitCode, process.Id);
        }

        // Listens as the window "Snarl" for one message and answers it with the given code; the
        // task gives msg, wParam, dwData and cbData, then the bytes.
        Task<(int[] header, byte[] data)> Snarl(int answer)
        {
            Socket window = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            // Bind and Listen run before the task starts, so the socket file exists before Run
            // launches the program.
            window.Bind(new UnixDomainSocketEndPoint(Path.Combine(windows, "Snarl")));
            window.Listen();
            return Task.Run(() =>
            {
                using NetworkStream stream = new NetworkStream(window.Accept(), true);
                // The listener closes after the first connection, so only one message is taken.
                window.Dispose();
                byte[] header = new byte[16];
                stream.ReadExactly(header);
                // The payload length is cbData, the fourth int at offset 12.
                byte[] data = new byte[BitConverter.ToInt32(header, 12)];
                stream.ReadExactly(data);
                // The answer goes back as 4 bytes in the machine's byte order.
                stream.Write(BitConverter.GetBytes(answer));
                return (Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(header, 4 * i)).ToArray(), data);
            });
        }

        [Fact]
        public void NoArgumentsShowsUsage()
        {
            var (output, status, _) = Run();
            Assert.Contains("HeySnarl ", output);
            Assert.Contains("Usage: heysnarl [options] {win32_ipc_v4_request}", output);
            Assert.Equal(0, status);
        }

        [Fact]
        public async Task RequestReachesSnarlAsUtf8AndAnswerIsReported()
        {
            var snarl = Snarl(7);
            var (output, status, id) = Run("notify?title=Café");
            var (header, data) = await snarl;
            byte[] request = Encoding.UTF8.GetBytes("notify?title=Café");
            Assert.Equal(new[] { Program.WM_COPYDATA, id, 0x534E4C04, request.Length }, header);
            Assert.Equal(request, data);
            Assert.EndsWith("Ok:7\n", output);
            Assert.Equal(7, status);
        }

        [Fact]
        public void QuietPrintsNothing()
        {
            // The task is not awaited; only the output and status are checked.
            Snarl(5);
            var (output, status, _) = Run("-q", "x");
            Assert.Equal("", output);
            Assert.Equal(5, status);
        }

        [Fact]
        public void RawPrintsTheCode()
        {
            Snarl(-250);
            var (output, status, _) = Run("-r", "x");
            Assert.EndsWith("\n-250\n", output);
            // -250 & 0xFF is 6, the status Linux reports.
            Assert.Equal(-250 & 0xFF, status);
        }

        [Fact]
        public void NoWindowIsSnarlNotRunning()
        {
            var (output, status, _) = Run("x");
            Assert.Equal("Snarl not running\nFailed:201\n", output);
            // -201 & 0xFF is 55.
            Assert.Equal(-201 & 0xFF, status);
            Assert.Equal("Snarl not running\n", Run("-q", "x").output);
        }

        // Zero and -250 to -299 read as success; any other negative fails with its sign dropped.
        [Theory]
        [InlineData(0, "Ok")]
        [InlineData(-250, "Ok")]
        [InlineData(-299, "Ok")]
        [InlineData(-249, "Failed:249")]
        [InlineData(-300, "Failed:300")]
        public void ReportReadsTheCode(int answer, string report)
        {
            Snarl(answer);
            Assert.EndsWith("\n" + report + "\n", Run("x").output);
        }

        [Fact]
        public async Task LoneOptionIsTheRequest()
        {
            var snarl = Snarl(1);
            // A lone "-q" is sent as the request instead of acting as the quiet option, so the
            // report is still printed.
            Assert.EndsWith("\nOk:1\n", Run("-q").output);
            Assert.Equal("-q"u8.ToArray(), (await snarl).data);
        }
    }
}
