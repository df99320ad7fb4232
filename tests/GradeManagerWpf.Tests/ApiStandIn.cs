/*
 * Starts the course-management API stand-in (stubs/GradeManagerApi, built with the tests) on a
 * free loopback port in a throwaway working folder, points GRADE_MANAGER_API_URL at it, and stops
 * it when the tests that share it are done.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace GradeManagerWpf.Tests;

[CollectionDefinition("API stand-in")]
public class ApiStandInCollection : ICollectionFixture<ApiStandIn>
{
}

public sealed class ApiStandIn : IDisposable
{
    private readonly Process _process;

    /// <summary>
    /// Where the stand-in keeps its synced/ uploads.
    /// </summary>
    public string WorkingFolder { get; } =
        Directory.CreateTempSubdirectory("GradeManagerApi-").FullName;

    public ApiStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The tests run from tests/<project>/bin/<configuration>/net10.0, and the stand-in is
        // built in the same configuration.
        var testBin = new DirectoryInfo(
            Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        string standIn = Path.Combine(
            testBin.FullName, "..", "..", "..", "..", "..",
            "stubs", "GradeManagerApi", "bin", testBin.Parent!.Name, "net10.0",
            "GradeManagerApi.dll");

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = WorkingFolder };
        start.ArgumentList.Add(standIn);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://127.0.0.1:{port}");
        start.Environment["Logging__LogLevel__Default"] = "Warning";

        _process = Process.Start(start)!;
        WaitUntilListening(port);

        Environment.SetEnvironmentVariable(
            "GRADE_MANAGER_API_URL", $"http://127.0.0.1:{port}/GradeManagerAPI");
    }

    private void WaitUntilListening(int port)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);

        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (!_process.HasExited && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GRADE_MANAGER_API_URL", null);
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        Directory.Delete(WorkingFolder, recursive: true);
    }
}
