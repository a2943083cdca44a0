using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.MessageBus;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using StackExchange.Redis;
using Console = NationalInstruments.Skyline.MessageBus.Console;

[assembly: SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.", Scope = "type", Target = "NationalInstruments.Skyline.KeyValueDatabase.KeyValueDatabaseService")]
[assembly: SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.", Scope = "member", Target = "NationalInstruments.Skyline.KeyValueDatabase.KeyValueDatabaseService.#Shutdown()")]
namespace NationalInstruments.Skyline.KeyValueDatabase
{
    /// <summary>
    /// The Key Value Database Service is a custom wrapper on redis which exists primarily for
    /// configuration, but could be used as a sort of database for other services and applications.
    /// Other services in the system use the Skyline utilities ConfigurationManagerService to receive updates
    /// from this service.  Users can change the configuration of the system, which is then pushed to
    /// the KeyValueDatabase, which notifies all the listening services.  The KeyValueDatabase can
    /// be accessed via an exposed message bus topic.  This service takes the arguments from a
    /// KeyValueDatabase.json file in the config directory.  It contains a path to the executables but
    /// can also include a port and a bind argument to ensure that the database is only available on
    /// the local port.  The KeyValueDatabase can be persisted in the database file in the data directory
    /// and the config file to ensure that user changes to the configuration are retained across sessions.
    /// </summary>
    public class KeyValueDatabaseService : ManagedServiceBase
    {
        /// <summary>
        /// This is the name of the KeyValueDatabase service as determined by the message bus.
        /// </summary>
        public const string Name = "KeyValueDatabase";

        /// <summary>
        /// This is set to null once the child exits after configuration, so every use must allow
        /// for null.
        /// </summary>
        private Process _process;
        private ConnectionMultiplexer _redis;
        /// <summary>
        /// Marks a deliberate termination so the Exited handler neither exits the program nor flags
        /// a fatal error.
        /// </summary>
        private bool _killed;
        private bool _disposed;

        private static ManagedServiceBuilder GetServiceBuilder(string serviceName)
        {
            // Requests the section named Name, which TrySetConfiguration then looks up.
            return new ManagedServiceBuilder(serviceName) {NoConfigurationRequest = false, ConfigurationSections = new List<string>() {Name}};
        }

        /// <summary>
        /// KeyValueDatabaseService is constructed with a name, which is appended to the topic,
        /// and a shutdownEvent so that the service can be shut down properly.
        /// </summary>
        /// <param name="serviceName">This will be KeyValueDatabase for all deployments of the service, but can be something else for testing.</param>
        /// <param name="shutdownEvent">This event is signaled to shut down the service.</param>
        public KeyValueDatabaseService(string serviceName, ManualResetEvent shutdownEvent) : 
            base(GetServiceBuilder(serviceName), shutdownEvent)
        {
            // Launch comes first so the child redis process is already starting when the
            // configuration connects to it.
            Launch();
            Initialize();
        }

        /// <summary>
        /// TrySetConfiguration is used by ManagedServiceBase to construct a redis connection and verify that a connection
        /// is established.  The configuration is received as a collection of KeyValue objects, which follows the design of
        /// the config file for most services.  Argument validation is minimal, but throws an error if the connection cannot
        /// be made on first attempt.  When the configuration section is correctly parsed, it establishes all the necessary
        /// arguments to construct the connection factory.
        /// </summary>
        /// <param name="sections">This is all the configuration from the mccsystemconfig.</param>
        /// <returns>whether the KeyValueDatabase could successfully be configured.</returns>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            Dictionary<string, string> keyValuePairs = ConfigurationManagerService.GetSection(sections, Name);
            // A null result means the section is absent from the configuration, as opposed to
            // present but empty.
            if (keyValuePairs == null)
            {
                TraceLogger.Error("KeyValueDatabase Configuration Missing. Please check KeyValueDatabase.json in Config directory");
                return new Error(ErrorCodes.InvalidConfiguration);
            }

            string host = ConfigurationManagerService.GetValue(keyValuePairs, "Redis.Host", "localhost");

            int portValue = ConfigurationManagerService.GetValue(keyValuePairs, "Redis.Port", 6378);
            // A port of 0 counts as unset, so both a missing key and "Redis.Port": 0 give 6378.
            int port = portValue != 0 ? portValue : 6378;

            string password = ConfigurationManagerService.GetValue(keyValuePairs, "Redis.Password", null);

            ConfigurationOptions configurationOptions = new ConfigurationOptions
            {
                AllowAdmin = true, // We must allow access to admin commands to persist the database to disk.
                AbortOnConnectFail = false, // This configuration is ignored by connect, but honored by connect async.
                SyncTimeout = 100000 // Sync timeout of 1/10th a second per operation is extremely slow, but sometimes saving the DB takes longer.  This allows up to 100 seconds for a save operation to complete.
            };

            configurationOptions.EndPoints.Add(host, port);
            // Each connect attempt may take up to 10000 ms, with up to 30 retries.
            configurationOptions.ConnectTimeout = 10000;
            configurationOptions.ConnectRetry = 30;
            configurationOptions.Password = password;

            try
            {
                // A failed connect is reported as InvalidConfiguration instead of letting the
                // exception escape configuration.
                _redis = ConnectionMultiplexer.Connect(configurationOptions);
            }
            catch (RedisConnectionException e)
            {
                TraceLogger.Error("Unable to connect to the Redis database. Please check KeyValueDatabase.json in Config directory. Exception: " + e.Message);
                return new Error(ErrorCodes.InvalidConfiguration);
            }

            return VerifyConnection();
        }

        private Error VerifyConnection()
        {
            try
            {
                int counter = 0;
                // Polls once per second for up to 300 checks, which is about 300 seconds before
                // giving up.
                while (!_redis.IsConnected)
                {
                    if (counter >= 300)
                    {
                        // The redis connection established a connection, but it was never a healthy one (or was lost)
                        TraceLogger.Error("Unable to connect to the Redis database. Please check KeyValueDatabase.json in Config directory. No healthy connection after 30 seconds.");
                        TraceLogger.Error("Redis status: " + _redis.GetStatus());
                        return new Error(ErrorCodes.InvalidConfiguration);
                    }

                    Thread.Sleep(1000);
                    ++counter;
                }
            }
            catch (RedisException e)
            {
                TraceLogger.Error("Unhandled exception while verifying connection health. Exception: " + e.Message);
                return new Error(ErrorCodes.InvalidConfiguration);
            }

            // A null result means the connection is healthy.
            return null;
        }

        /// <summary>
        /// Shut down the KeyValueDatabase and kill the child executable.
        /// Don't JMP here if shutdown event is already signaled: the finally block won't execute and Dispose won't be called.
        /// Gracefully shutting down the KeyValuedatabase sends a bit of a memory dump to disk (active in the active configuration
        /// but this could be turned off since logs are disabled) and then saves a current snapshot of the DB.  The KeyValueDatabase
        /// now uses the Save(2) command, which waits for the save to complete before gracefully handing back a response.  Once completed
        /// the child Redis process is killed if it has not exited naturally on its own.
        /// </summary>
        protected override void Shutdown()
        {
            if (_redis != null)
            {
                foreach (System.Net.EndPoint endPoint in _redis.GetEndPoints())
                {
                    IServer server = _redis.GetServer(endPoint);
                    if (!server.IsSlave)  // The checkLastSave call below is always different if the server is a slave
                    {
                        // The timestamp taken before the save is the baseline. A change in
                        // LastSave is how completion is detected.
                        DateTime lastSaveTimeBefore = server.LastSave();
                        server.Save(SaveType.ForegroundSave, StackExchange.Redis.CommandFlags.HighPriority);

                        int counter = 0;
                        // Waits at most 100 × 100 ms = 10 s. A printed counter of 100 means no new
                        // save time was observed.
                        for (; counter < 100; ++counter)
                        {
                            if (lastSaveTimeBefore != server.LastSave())
                            {
                                break;
                            }

                            Thread.Sleep(100);
                        }

                        Console.WriteLine(counter);
                    }
                }

                // The child is only killed after every master has been asked to save. If _redis is
                // null, Dispose still kills the child.
                KillChild();
            }

            base.Shutdown();
        }

        /// <summary>
        /// Launches a child process with the path and arguments specified in KeyValueDatabase.json
        /// in the config directory.  The executables are meant to be kept in the data directory but
        /// the path can point to an elsewhere executable installation.  If KeyValueDatabase exits
        /// because its child process has exited, then KeyValueDatabase shuts down.  The launch procedure
        /// relies on a service handling the shutdown of KeyValueDatabase to kill the child process in
        /// applicable circumstances.
        /// </summary>
        private void Launch()
        {
            _process = new Process
            {
                EnableRaisingEvents = true,
                StartInfo =
                {
                    FileName = KeyValueDatabaseProgram.FileName,
                    Arguments = KeyValueDatabaseProgram.Arguments ?? string.Empty,
                    UseShellExecute = false,

                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,

                    CreateNoWindow = true,
                    ErrorDialog = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            // Exited only fires because EnableRaisingEvents is true. After a connection exists, a
            // child exit ends this program with the child's exit code; before that it only sets
            // FatalError.
            _process.Exited += (o, e) =>
                {
                    if (_killed)
                    {
                        return; // Presumably, we killed it deliberately, so no need to retry.
                    }

                    if (_redis != null)
                    {
                        // ExitCode is read before _process is cleared, because the value is lost
                        // once the reference is gone.
                        int exitCode = _process.ExitCode;
                        _process = null;
                        Environment.Exit(exitCode);
                    }

                    TraceLogger.Error("Redis exited before KeyValueDatabase was configured");
                    CurrentState = ServiceState.FatalError;
                };

            try
            {
                _process.Start();
                // Only standard input stays open; output and error are closed straight after start
                // and never read.
                _process.StandardError.Close();
                _process.StandardOutput.Close();
                ProcessMonitor.Instance.AddProcess(_process.Handle);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // Any launch failure ends the program with -2.
                Environment.Exit(-2);
            }
        }

        private void KillChild()
        {
            if (_process != null && !_killed)
            {
                // This is set before Ctrl+C is sent so the Exited handler ignores the resulting
                // exit. It also makes KillChild act only once, although both Shutdown and Dispose
                // call it.
                _killed = true;
                SystemControl.FreeConsoleAndSendCtrlC(_process.Id);
                try
                {
                    // Allows 10 s for a graceful exit after Ctrl+C, then forces termination.
                    if (!_process.WaitForExit(10000))
                    {
                        _process.Kill();
                    }
                }
                catch (Win32Exception)
                {
                    // (CoreHealth happens to also be a child process we're monitoring so
                    // this can be a race condition in which they both exit while we are
                    // waiting for the other to exit
                }
                catch (InvalidOperationException)
                {
                    // same as above
                }
            }
        }

        /// <summary>
        /// The Dispose method disposes of the redis connection multiplexer (used like a connection factory)
        /// and the child process.
        /// </summary>
        /// <param name="disposing">This is a flag that indicates whether to dispose of managed objects.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // KillChild must run before the process object is disposed, because it needs the
                // process Id and WaitForExit.
                KillChild();
                _process?.Dispose();
                _redis?.Dispose();
                // The flag is set only when disposing is true, so a finalizer-path call never
                // marks the object disposed.
                _disposed = true;
            }

            // Always call base class to perform base object cleanup, even if already disposed.
            base.Dispose(disposing);
        }
    }
}
