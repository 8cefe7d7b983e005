using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace DrareTro.Desktop.Services;

/// <summary>
/// Ensures only one instance of the application runs using a mutex,
/// and listens for activation requests from second instances via a named pipe.
/// </summary>
public sealed class SingleInstanceManager : IDisposable
{
    /// <summary>
    /// Names are per-session; both sides must use the same pipe name for activation to work.
    /// </summary>
    private const string MutexName = "DrareTro_SingleInstance_Mutex";
    private const string PipeName = "DrareTro_SingleInstance_Pipe";

    private Mutex? _mutex;
    private bool _hasHandle;
    private CancellationTokenSource? _cts;
    private bool _disposed;
    
    public event EventHandler? SecondInstanceStarted;

    /// <summary>
    /// Attempts to acquire the global mutex.
    /// If successful, starts listening for activation signals.
    /// If unsuccessful (another instance exists), sends an activation signal and returns false.
    /// </summary>
    public bool TryAcquire()
    {
        // initiallyOwned is true, so when _hasHandle is true this thread owns the mutex and
        // Dispose must release it on the same thread.
        _mutex = new Mutex(true, MutexName, out _hasHandle);
        
        if (!_hasHandle)
        {
            // Another instance is running. Signal it to show the window.
            SignalExistingInstance();
            return false;
        }

        StartListening();
        return true;
    }

    private void SignalExistingInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most 1 second; failure is swallowed, so a second launch just exits without
            // activating the first.
            client.Connect(1000);
            using var writer = new StreamWriter(client);
            writer.WriteLine("SHOW");
            writer.Flush();
        }
        catch
        {
            // Ignore if pipe is not available (e.g. existing instance is busy/crashed)
        }
    }

    private void StartListening()
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // One server instance at a time: each loop handles a single connection and then recreates
        // the pipe for the next client.
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
                    await server.WaitForConnectionAsync(token);
                    
                    using var reader = new StreamReader(server);
                    var line = await reader.ReadLineAsync(token);
                    
                    // Any other text is ignored; only an exact "SHOW" line raises the event.
                    if (line == "SHOW")
                    {
                        // Raised on a thread-pool thread; handlers must marshal to the UI thread
                        // themselves.
                        SecondInstanceStarted?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Ignore other errors and continue listening
                }
            }
        }, token);
    }

    public void Dispose()
    {
        // Guarded so a second Dispose does not release the mutex twice.
        if (_disposed) return;
        _disposed = true;

        _cts?.Cancel();
        _cts?.Dispose();
        
        if (_hasHandle)
        {
            _mutex?.ReleaseMutex();
        }
        _mutex?.Dispose();
    }
}
