/*
 * Runs a local inference server as a child process and sends chat-style completion requests to it
 * over HTTP. CompleteAsync lets one caller through at a time, then EnsureServerRunningAsync starts
 * the server if needed. Starting the server means checking prerequisites, picking a free loopback
 * port, creating a random token that goes to the server through an environment variable and to
 * every request through the Authorization header, and polling until the server answers. Server
 * output is captured into a capped buffer with the token masked, and that buffer is written to a
 * file if startup times out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;

namespace AddOns;

public sealed class LocalServerClient : IDisposable
{
    /// <summary>
    /// Admits one caller at a time, so at most one request or server launch is in flight and
    /// _serverProcess and _endpoint are never changed concurrently by CompleteAsync.
    /// </summary>
    private readonly SemaphoreSlim _sync;
    /// <summary>
    /// Shared by readiness polling and completion requests, with the proxy disabled so requests go
    /// straight to the server; the 120-second timeout applies to every request.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Rolling log of the server's stdout and stderr, written from process event threads and read
    /// when startup fails, so every access locks on it.
    /// </summary>
    private readonly StringBuilder _serverOutput;
    private Process? _serverProcess;
    /// <summary>
    /// Base address of the running server, replaced with a new port on each launch; request paths
    /// are appended to it.
    /// </summary>
    private string _endpoint;
    private bool _disposed;

    public LocalServerClient()
    {
        _sync = new SemaphoreSlim(1, 1);
        HttpClientHandler handler = new()
        {
            UseProxy = false
        };

        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(120)
        };
        _serverOutput = new StringBuilder();
        _endpoint = StringTable.GetString33();
    }

    /// <summary>
    /// Returns a message for the first missing prerequisite, or null when it finds both. The server
    /// directory is checked first and must hold at least one matching file anywhere below it; then
    /// the model file must exist and be non-empty. rootPath defaults to the application data root.
    /// </summary>
    public static string? CheckPrerequisites(string? rootPath = null)
    {
        rootPath ??= AppStorage.DataRoot();
        string serverPath = Path.Combine(rootPath, StringTable.GetString383(), StringTable.GetString384());
        if (!Directory.Exists(serverPath) ||
            !Directory.EnumerateFiles(serverPath, StringTable.GetString385(), SearchOption.AllDirectories).Any())
        {
            return StringTable.GetString386();
        }

        string modelPath = Path.Combine(rootPath, StringTable.GetString387(), StringTable.GetString388());
        if (!File.Exists(modelPath) || new FileInfo(modelPath).Length == 0)
        {
            return StringTable.GetString389();
        }

        return null;
    }

    public async Task<string> CompleteAsync(string instructions, string userMessage, CancellationToken cancellationToken)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(StringTable.GetString627());
        }

        // The wait comes before the launch check, so two concurrent first calls cannot start two
        // server processes.
        await _sync.WaitAsync(cancellationToken);
        try
        {
            await EnsureServerRunningAsync(cancellationToken);

            JsonObject payload = new()
            {
                [StringTable.GetString628()] = new JsonArray(
                    new JsonObject
                    {
                        [StringTable.GetString629()] = StringTable.GetString630(),
                        [StringTable.GetString631()] = instructions + StringTable.GetString632()
                    },
                    new JsonObject
                    {
                        [StringTable.GetString629()] = StringTable.GetString633(),
                        [StringTable.GetString631()] = userMessage
                    }),
                [StringTable.GetString634()] = 0.2,
                [StringTable.GetString635()] = 600,
                [StringTable.GetString636()] = new JsonObject
                {
                    [StringTable.GetString637()] = false
                }
            };

            using StringContent content = new(payload.ToJsonString(), Encoding.UTF8, StringTable.GetString548());
            using HttpResponseMessage response = await _httpClient.PostAsync(
                _endpoint + StringTable.GetString638(),
                content,
                cancellationToken);
            // A non-success status throws HttpRequestException here, before the body is parsed.
            response.EnsureSuccessStatusCode();

            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            using JsonDocument document = JsonDocument.Parse(body);
            // Takes the first element of the top-level array and reads a string two levels down. A
            // missing property or an empty array throws, and a JSON null falls back to a fixed
            // string.
            string text = document.RootElement
                .GetProperty(StringTable.GetString639())[0]
                .GetProperty(StringTable.GetString556())
                .GetProperty(StringTable.GetString631())
                .GetString() ?? StringTable.GetString33();
            return Regex.Replace(text, StringTable.GetString640(), StringTable.GetString33()).Trim();
        }
        finally
        {
            // Released in finally, so a failed or cancelled request does not block later callers.
            _sync.Release();
        }
    }

    /// <summary>
    /// Returns at once while a started process is still alive; an exited one is disposed and
    /// replaced. On any failure the new process tree is killed and the field reset to null, so the
    /// next call starts over.
    /// </summary>
    private async Task EnsureServerRunningAsync(CancellationToken cancellationToken)
    {
        if (_serverProcess is not null && !_serverProcess.HasExited)
        {
            return;
        }

        string? issue = CheckPrerequisites();
        if (issue is not null)
        {
            throw new InvalidOperationException(issue + StringTable.GetString641());
        }

        // If this throws, no process has been created yet.
        SignedPackageLoader.VerifyAndLoad(StringTable.GetString17());

        _serverProcess?.Dispose();
        _serverProcess = null;

        // Binding port 0 lets the operating system pick a free loopback port, and the listener
        // stops right away so the server can bind that port itself.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _endpoint = StringTable.GetString642() + port;

        string serverExe = ProcessRunner.FindFile(
            Path.Combine(AppStorage.DataRoot(), StringTable.GetString383(), StringTable.GetString384()),
            StringTable.GetString385());
        string modelPath = Path.Combine(AppStorage.GetModelsRoot(), StringTable.GetString388());
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException(StringTable.GetString643(), modelPath);
        }

        _serverProcess = new Process
        {
            StartInfo = ProcessRunner.CreateStartInfo(
                serverExe,
                new[] { StringTable.GetString644(), modelPath, StringTable.GetString645(), StringTable.GetString646(), StringTable.GetString647(), port.ToString(), StringTable.GetString648(), StringTable.GetString649(), StringTable.GetString650(), StringTable.GetString651(), StringTable.GetString652(), StringTable.GetString653(), StringTable.GetString654() })
        };

        // 32 random bytes give a 64-character hex token, new on each launch.
        string serverToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _serverProcess.StartInfo.Environment[StringTable.GetString655()] = serverToken;
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(StringTable.GetString656(), serverToken);

        // Output from an earlier launch is discarded, so a timeout log covers only this attempt.
        lock (_serverOutput)
        {
            _serverOutput.Clear();
        }

        // Handles both streams on process event threads. A null Data marks end of stream and is
        // skipped; every kept line has the token masked first.
        void OnOutputReceived(object _, DataReceivedEventArgs eventArgs)
        {
            if (eventArgs.Data is null)
            {
                return;
            }

            lock (_serverOutput)
            {
                _serverOutput.AppendLine(eventArgs.Data!.Replace(serverToken, StringTable.GetString626(), StringComparison.Ordinal));
                // Keeps only the newest 16000 characters. For example, at 16250 characters the
                // first 250 are removed.
                if (_serverOutput.Length > 16000)
                {
                    _serverOutput.Remove(0, _serverOutput.Length - 16000);
                }
            }
        }

        try
        {
            _serverProcess.OutputDataReceived += OnOutputReceived;
            _serverProcess.ErrorDataReceived += OnOutputReceived;
            _serverProcess.Start();
            // Asynchronous line reading must begin after Start, or the handlers never receive
            // output.
            _serverProcess.BeginOutputReadLine();
            _serverProcess.BeginErrorReadLine();

            try
            {
                // Lowering priority is best effort; if it fails, the launch continues.
                _serverProcess.PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch
            {
            }

            // Polls up to 300 times with a 200 ms pause, about 60 seconds plus request time. Each
            // round first checks for cancellation and for the server having exited.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_serverProcess.HasExited)
                {
                    throw new InvalidOperationException(StringTable.GetString657());
                }

                // Connection errors while the server is still starting lead to another attempt, as
                // does a non-success status.
                try
                {
                    using HttpResponseMessage readyResponse = await _httpClient.GetAsync(_endpoint + StringTable.GetString658(), cancellationToken);
                    if (readyResponse.IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch (HttpRequestException)
                {
                }

                await Task.Delay(200, cancellationToken);
            }

            // After the last attempt, the captured output is written to a log file under the data
            // folder before the timeout is thrown.
            lock (_serverOutput)
            {
                File.WriteAllText(
                    Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString9(), StringTable.GetString659()),
                    _serverOutput.ToString());
            }

            throw new TimeoutException(StringTable.GetString660());
        }
        catch
        {
            // Any exception, including cancellation and the timeout, kills the process tree if it
            // is still running, then disposes and clears the field before rethrowing.
            try
            {
                if (!_serverProcess.HasExited)
                {
                    _serverProcess.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }

            _serverProcess.Dispose();
            _serverProcess = null;
            throw;
        }
    }

    /// <summary>
    /// Marks the instance disposed and kills the server process tree if it is running, ignoring
    /// errors from the kill. It then disposes the process and the HTTP client.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;

        try
        {
            if (_serverProcess is not null && !_serverProcess.HasExited)
            {
                _serverProcess.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
        finally
        {
            _serverProcess?.Dispose();
        }

        _httpClient.Dispose();
    }
}
