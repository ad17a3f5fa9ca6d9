// Stand-in for the two WPF types that App uses, so that App runs where WPF does not. It is not
// WPF: there is no dispatcher and no window, only the start-up call that App overrides.
namespace System.Windows
{
    /// <summary>
    /// Stand-in for WPF's Application: Run raises OnStartup once and returns.
    /// </summary>
    public class Application
    {
        /// <summary>
        /// Starts the application by calling OnStartup.
        /// </summary>
        public void Run()
        {
            OnStartup(new StartupEventArgs());
        }

        /// <summary>
        /// Raised when the application starts; App overrides it.
        /// </summary>
        protected virtual void OnStartup(StartupEventArgs e)
        {
        }

        /// <summary>
        /// Sets the process's exit code; nothing is left running to stop: the run ends when
        /// OnStartup returns.
        /// </summary>
        public void Shutdown(int exitCode)
        {
            Environment.ExitCode = exitCode;
        }
    }

    /// <summary>
    /// Stand-in for WPF's StartupEventArgs; App reads the arguments from the environment instead.
    /// </summary>
    public class StartupEventArgs : EventArgs
    {
    }
}
