using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CoRhino.Pty
{
    /// <summary>
    /// Wraps one PTY child: start it once, then stream its output through DataReceived and report
    /// its end once through Exited.
    /// </summary>
    public class PtySession : IDisposable
    {
        private Porta.Pty.IPtyConnection? _connection;
        private CancellationTokenSource? _readerCts;
        private Task? _readerTask;
        /// <summary>
        /// 0 until Exited has been raised or suppressed; switched to 1 with Interlocked so it
        /// happens only once.
        /// </summary>
        private int _exitedRaised;
        private volatile bool _disposed;

        /// <summary>
        /// Guards the stored size and every use of _connection in Write, Resize and HandleExit.
        /// </summary>
        private readonly object _sizeLock = new object();
        private int _lastCols;
        private int _lastRows;
        private bool _hasLastSize;

        public event Action<string>? DataReceived;
        public event Action<int>? Exited;

        public bool IsRunning => _connection != null;

        public async Task StartAsync(string app, IReadOnlyList<string> args, string? cwd,
            IDictionary<string, string>? env = null, int cols = 80, int rows = 24)
        {
            if (_connection != null)
                throw new InvalidOperationException("PtySession already started.");

            lock (_sizeLock)
            {
                // A size set by Resize before start wins over the cols and rows arguments.
                if (_hasLastSize)
                {
                    cols = _lastCols;
                    rows = _lastRows;
                }
            }

            Log.Write("[Claude/PTY] Preparing environment (minimal allow-list)...");
            // Minimal allow-list instead of dumping all Rhino environment variables,
            // so Rhino's env vars and CLI state don't leak into claude.
            var filtered = new Dictionary<string, string>();
            bool isWin = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            string[] baseKeys = isWin
                ? new[] { "USERPROFILE", "HOMEDRIVE", "HOMEPATH", "USERNAME", "USERDOMAIN",
                          "APPDATA", "LOCALAPPDATA", "ProgramData", "ProgramFiles",
                          "ProgramFiles(x86)", "ProgramW6432", "TEMP", "TMP", "PATH", "PATHEXT",
                          "ComSpec", "SystemRoot", "SystemDrive", "windir",
                          "PROCESSOR_ARCHITECTURE", "NUMBER_OF_PROCESSORS", "OS" }
                : new[] { "HOME", "USER", "LOGNAME", "PATH", "SHELL", "LANG", "LC_ALL",
                          "LC_CTYPE", "TMPDIR" };

            foreach (var k in baseKeys)
            {
                string? v = Environment.GetEnvironmentVariable(k);
                // Empty values are left out rather than passed as blank.
                if (!string.IsNullOrEmpty(v)) filtered[k] = v!;
            }
            if (env != null)
            {
                // Caller-supplied entries override the allow-list values.
                foreach (var kv in env)
                    filtered[kv.Key] = kv.Value;
            }

            // Default to a sane TERM unless the caller set one — an inherited TERM (e.g. "dumb")
            // makes claude's Ink UI render nothing.
            filtered["TERM"] = filtered.TryGetValue("TERM", out var term) ? term : "xterm-256color";

            // Outside Windows, blank the Python variables the caller didn't set.
            if (!isWin)
                foreach (var pyVar in new[] { "PYTHONHOME", "PYTHONPATH", "PYTHONEXECUTABLE" })
                    if (!filtered.ContainsKey(pyVar)) filtered[pyVar] = string.Empty;

            Log.Write("[Claude/PTY] env keys: " + string.Join(",", filtered.Keys));

            var options = new Porta.Pty.PtyOptions
            {
                Name = "rhino-claude-pty",
                Cols = cols,
                Rows = rows,
                Cwd = cwd!,
                App = app,
                CommandLine = args as string[] ?? args.ToArray(),
                Environment = filtered
            };

            Log.Write($"[Claude/PTY] Calling PtyProvider.SpawnAsync app={app} cwd={cwd} cols={cols} rows={rows}");
            // No timeout: a slow claude start (PATH/config/login) must not kill the child.
            // We own lifetime via HandleExit and Dispose.
            var connection = await Porta.Pty.PtyProvider.SpawnAsync(options, CancellationToken.None).ConfigureAwait(false);

            // Set before the _disposed check, so the teardown below sees and clears it.
            _connection = connection;

            // Dispose() may have run while SpawnAsync was in flight; without this check we'd leak
            // the native handle and leave the process running with no owner.
            if (_disposed)
            {
                Log.Write("[Claude/PTY] Disposed during spawn; tearing down new connection.");
                _connection = null;
                try { connection.Kill(); } catch { }
                try { connection.Dispose(); } catch { }
                return;
            }

            Log.Write($"[Claude/PTY] SpawnAsync returned. pid={connection.Pid}");

            // Preflight resize may have arrived during spawn; apply it to the real connection.
            lock (_sizeLock)
            {
                if (_hasLastSize)
                {
                    // Under _sizeLock, so a Resize arriving now cannot interleave with this one.
                    try { connection.Resize(_lastCols, _lastRows); }
                    catch (Exception ex) { Log.Write("[Claude/PTY] Post-spawn resize failed: " + ex.Message); }
                }
            }

            connection.ProcessExited += (_, e) => HandleExit(e.ExitCode);

            _readerCts = new CancellationTokenSource();
            _readerTask = Task.Run(() => ReadLoop(_readerCts.Token));
        }

        private async Task ReadLoop(CancellationToken ct)
        {
            var connection = _connection;
            if (connection == null) return;

            byte[] buffer = new byte[4096];
            // The decoder carries a UTF-8 sequence split across two 4096-byte reads into the next
            // call instead of mangling it.
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized for the worst case of one read, so GetChars never overflows chars.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    int count = await connection.ReaderStream.ReadAsync(buffer, 0, buffer.Length, ct);
                    // Zero means the PTY closed its output.
                    if (count <= 0) break;

                    int charCount = decoder.GetChars(buffer, 0, count, chars, 0);
                    if (charCount > 0)
                        DataReceived?.Invoke(new string(chars, 0, charCount));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Write("[CoRhino] PTY read error: " + ex.Message);
            }

            // Cancellation comes only from Dispose, which already consumed the exit, so none is
            // raised then.
            if (!ct.IsCancellationRequested)
                HandleExit(0); // Fallback if the stream closed unexpectedly.
        }

        private void HandleExit(int exitCode)
        {
            if (Interlocked.Exchange(ref _exitedRaised, 1) != 0) return;

            // Under _sizeLock, so Write and Resize never see the connection go between check and use.
            lock (_sizeLock)
            {
                try { _connection?.Dispose(); } catch { }
                _connection = null;
            }
            // Raised after the connection is cleared, so IsRunning is already false inside
            // handlers.
            Exited?.Invoke(exitCode);
        }

        public void Write(byte[] data)
        {
            lock (_sizeLock)
            {
                if (_connection == null) return;
                _connection.WriterStream.Write(data, 0, data.Length);
                _connection.WriterStream.Flush();
            }
        }

        public void Resize(int cols, int rows)
        {
            lock (_sizeLock)
            {
                _lastCols = cols;
                _lastRows = rows;
                _hasLastSize = true;
                // The stored size is applied by StartAsync after spawn.
                if (_connection == null) return; // not spawned yet — StartAsync will apply
                _connection.Resize(cols, rows);
            }
        }

        public void Dispose()
        {
            _disposed = true;
            // A kill here supersedes HandleExit's — mark exit consumed so a StartAsync completing
            // concurrently can't fire a trailing Exited after teardown.
            Interlocked.Exchange(ref _exitedRaised, 1);
            // Cancelled first so the reader ends through cancellation and does not call
            // HandleExit.
            try { _readerCts?.Cancel(); } catch { }

            // Kill before Dispose: claude children can survive the pipe close and keep
            // streaming frames.
            try { _connection?.Kill(); } catch { }
            try { _connection?.Dispose(); } catch { }

            _connection = null;
            _readerCts = null;
            _readerTask = null;
        }
    }
}
