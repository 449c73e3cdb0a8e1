/*
 * These tests copy the built launcher into a fresh temporary folder, write its ini file, run it
 * under Mono and check its exit code, its log and the log files of the helper programs it starts.
 * Launch, Copy and In all resolve paths inside that one folder, and Dispose kills whatever is
 * still running from it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace MenzeiRouter.Tests;

// Each test runs the built launcher under Mono, copied into a fresh folder as on a till. Port 50327 is
// fixed, so the tests stay in one class and run in turn.
public sealed class LauncherTests : IDisposable
{
    private const string Router = "src/bin/Debug/net48/MenzeiRouter.exe";
    private const string WindowsPos = "stubs/WindowsPos/bin/Debug/net48/WindowsPos.exe";
    private const string Vendor = "stubs/MenzeiReal/bin/Debug/net48/Menzei.real.exe";
    /// <summary>
    /// Climbs five levels from the test output folder, so the relative build paths above resolve
    /// against the repository root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("menzei").FullName;

    public void Dispose()
    {
        // Stops every process started from this folder, the stand-ins that the launcher started too.
        Process.Start("pkill", new[] { "-9", "-f", _dir })!.WaitForExit();
        // Runs only after pkill has waited, so no started program still holds files in the folder.
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void SelftestExitsAtOnceWithoutLog()
    {
        // The ini is empty, so self-test mode has to exit with 0 and must not create a log.
        Assert.Equal(0, Launch("MenzeiRouter.exe", "", "1234567890123", "--SelfTest"));
        Assert.False(File.Exists(In("MenzeiRouter.log")));
    }

    [Fact]
    public void BarcodeIsHandedToRunningWindowsPos()
    {
        string pos = Copy(WindowsPos, "pos/WindowsPos.exe");
        Process.Start(new ProcessStartInfo("mono", pos) { WorkingDirectory = In("pos") })!.Dispose();
        // Polls for up to 10 s (100 × 100 ms) until a listener is on port 50327, so the launcher
        // finds the program already running.
        for (int i = 0; i < 100 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == 50327); i++) Thread.Sleep(100);

        Assert.Equal(0, Launch("MenzeiRouter.exe", "", "123456789012", "/start 12345678901234567"));
        Assert.Contains("barcode 1234567890123456\n", WaitFor(In("pos/WindowsPos.log"), "barcode"));
        Assert.Contains("-> handed to running windowsPOS", File.ReadAllText(In("MenzeiRouter.log")));
    }

    [Fact]
    public async Task OtherPortHolderGetsNoBarcodeAndWindowsPosIsStarted()
    {
        Copy(WindowsPos, "pos/WindowsPos.exe");
        // Holds the port with a listener whose greeting is not the expected one, so the launcher
        // must treat it as some other program.
        var other = new TcpListener(IPAddress.Loopback, 50327);
        other.Start();
        try
        {
            Task<string> received = Task.Run(() =>
            {
                using TcpClient client = other.AcceptTcpClient();
                client.GetStream().Write("OTHERPOS/1\n"u8);
                // ReadToEnd returns only after the launcher closes the connection, so an empty
                // string means it sent nothing.
                return new StreamReader(client.GetStream()).ReadToEnd();
            });
            // Includes a section header and a comment line, so the launcher's ini parsing must
            // skip both.
            string ini = "[Router]\nWindowsPosExe=pos/WindowsPos.exe\n; the windowsPOS stand-in\n";

            Assert.Equal(0, Launch("MenzeiRouter.exe", ini, "x", "/start 1234567890123"));
            Assert.Equal("", await received.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Contains("started [x] [/start 1234567890123]", WaitFor(In("pos/WindowsPos.log"), "started"));
        }
        finally { other.Stop(); }
    }

    [Fact]
    public void VendorExeIsStartedWhenWindowsPosIsMissing()
    {
        Copy(Vendor, "Menzei.real.exe");
        // With RealMenzeiExe empty, the launcher is expected to fall back to Menzei.real.exe
        // beside itself.
        Assert.Equal(0, Launch("Menzei.exe", "WindowsPosExe=missing.exe\nRealMenzeiExe=\n", "/start", "1234567890123"));
        Assert.Contains("started [/start] [1234567890123]", WaitFor(In("Menzei.real.log"), "started"));
    }

    [Fact]
    public void NeitherProgramGivesExitOneAndError()
    {
        // Neither program was copied, and LogFile moves the log to router.txt.
        Assert.Equal(1, Launch("MenzeiRouter.exe", "LogFile=router.txt\n"));
        Assert.Contains("ERROR: neither windowsPOS nor the real vendor exe could be launched", File.ReadAllText(In("router.txt")));
    }

    private string In(string file) => Path.Combine(_dir, file);

    private string Copy(string built, string name)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(In(name))!);
        File.Copy(Path.Combine(Root, built), In(name));
        return In(name);
    }

    private int Launch(string name, string ini, params string[] args)
    {
        File.WriteAllText(In("MenzeiRouter.ini"), ini);
        using Process launcher = Process.Start("mono", args.Prepend(Copy(Router, name)));
        launcher.WaitForExit();
        return launcher.ExitCode;
    }

    private static string WaitFor(string file, string text)
    {
        // Waits up to 10 s for the text and returns an empty string if the file never appears, so
        // the caller's assertion fails.
        for (int i = 0; i < 100 && !(File.Exists(file) && File.ReadAllText(file).Contains(text)); i++) Thread.Sleep(100);
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }
}
