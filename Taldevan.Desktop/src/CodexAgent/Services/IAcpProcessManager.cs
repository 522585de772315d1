namespace Taldevan.Desktop.Features.CodexAgent.Services;

// Internal stdio-child boundary used by the native Work runtime
// after availability/config work produces one validated executable and one
// TarataPaths working directory. It owns only code, arguments, environment, and
// stdio lifetime; console/worker behavior remains explicit adapter input.
internal interface IAcpProcessManager : IAsyncDisposable
    {
        /// <summary>
        /// Reports status text as a plain string.
        /// </summary>
        event Action<string> StatusChanged;

        /// <summary>
        /// Starts the child process and returns its stdio connection; the token cancels the start.
        /// </summary>
        Task<AcpStdioConnection> StartAsync(CancellationToken cancellationToken);

        void Stop();

        Taldevan.Desktop.Features.CodexAgent.Models.AgentChildProcessHealthSnapshot CaptureHealthSnapshot(DateTimeOffset timestamp);
    }

    /// <summary>
    /// Keeps process creation behind an interface, so it can be replaced without starting a real
    /// process.
    /// </summary>
    internal interface IAgentProcessLauncher
    {
        IAgentManagedProcess Start(System.Diagnostics.ProcessStartInfo startInfo);
    }

        /// <summary>
        /// Wraps a started process and exposes its stdio streams and exit state.
        /// </summary>
        internal interface IAgentManagedProcess : IDisposable
    {
        System.Diagnostics.Process NativeProcess { get; }
        bool HasExited { get; }
        int ExitCode { get; }
        System.IO.TextReader StandardOutput { get; }
        System.IO.TextWriter StandardInput { get; }
        System.IO.TextReader StandardError { get; }
        event EventHandler Exited;
        /// <summary>
        /// Set-only, mirroring Process.EnableRaisingEvents, which must be true for Exited to be
        /// raised.
        /// </summary>
        bool EnableRaisingEvents { set; }
        /// <summary>
        /// With entireProcessTree true, the process's descendants are killed as well.
        /// </summary>
        void Kill(bool entireProcessTree);
    }
