/*
 * Hosts the key-value database service as a console process. Main initializes system control and
 * hooks a crash logger and a shutdown action. It then parses the command line into the static
 * FileName and Arguments, which KeyValueDatabaseService reads when it launches its child process.
 * After that it builds the service and blocks on a shutdown event until the service signals it.
 * The _service field is shared by the start path, the crash handler and Stop.
 */
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using Console = NationalInstruments.Skyline.MessageBus.Console;

[assembly: SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.", Scope = "type", Target = "NationalInstruments.Skyline.KeyValueDatabase.KeyValueDatabaseProgram")]
namespace NationalInstruments.Skyline.KeyValueDatabase
{
    internal class KeyValueDatabaseProgram
    {
        private ManagedServiceBase _service;

        /// <summary>
        /// Starting Point
        /// </summary>
        /// <param name="args">arguments</param>
        /// <returns>Success (0) or failure (-1)</returns>
        public static int Main(string[] args)
        {
            SystemControl.Initialize();
            KeyValueDatabaseProgram program = new KeyValueDatabaseProgram();

            // It must be in this method all along, because this handler is going to catch exceptions in the constructor.
            AppDomain.CurrentDomain.UnhandledException += program.ExceptionHandler;
            // Stop is registered before the service exists, so it must tolerate a null _service.
            SystemControl.RegisterShutdownAction(program.Stop);

            // Decides the exit code only after the wait: -1 if Start returned false, otherwise 0.
            bool init;
            //// ManualResetEvent just signals whether to shut down the service; it does not indicate health
            using (ManualResetEvent shutdownEvent = new ManualResetEvent(false))
            {
                // Must precede Start, because the service constructor launches the child from
                // FileName and Arguments. A missing or nonexistent path exits the process with
                // code 1 here.
                program.ParseArgs(args);
                init = program.Start(shutdownEvent);
                // Blocks the main thread until the event handed to the service is signaled; the
                // event is disposed only after this returns.
                shutdownEvent.WaitOne();
            }

            Console.WriteLine("done");
            SystemControl.Shutdown();

            if (!init)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// This is the path to the KeyValueDatabase binary.
        /// </summary>
        internal static string FileName { get; private set; }

        /// <summary>
        /// These are the arguments to be passed to KeyValueDatabase.
        /// They are overwritten by the value in config.xml if present
        /// </summary>
        internal static string Arguments { get; private set; }

        /// <summary>
        /// Each argument is matched by an ordinal, case-sensitive prefix. A repeated prefix
        /// overwrites the earlier value, so "--path=a" followed by "--path=b" leaves FileName as
        /// "b". Arguments may stay null; Launch then substitutes an empty string.
        /// </summary>
        private void ParseArgs(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith("--path=", StringComparison.Ordinal))
                {
                    FileName = arg.Substring("--path=".Length);
                }
                else if (arg.StartsWith("--args=", StringComparison.Ordinal))
                {
                    Arguments = arg.Substring("--args=".Length);
                }
                else
                {
                    Console.WriteLine("ignoring unknown argument: {0}", arg);
                }
            }

            // Only the path is validated; the --args value is passed through unchecked.
            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
            {
                Console.WriteLine("Invalid path: {0}", FileName);
                Environment.Exit(1);
            }
        }

        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private bool Start(ManualResetEvent stopEvent)
        {
            // The service constructor launches and initializes before AddService stores it. An
            // exception thrown there reaches the unhandled-exception handler while _service is
            // still null.
            AddService(new KeyValueDatabaseService(KeyValueDatabaseService.Name, stopEvent));
            return true;
        }

        /// <summary>
        /// Appends a block framed by separator lines to a crash log in the log directory. It holds
        /// an invariant-culture timestamp, the service and instance names (an empty line if no
        /// service exists yet) and the exception text. Append mode creates the file if it is
        /// absent.
        /// </summary>
        private void ExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;

            using (FileStream fs = new FileStream(Path.Combine(SkylinePathConstants.LogDirectory, "crashlog_keyvaluedatabase.txt"), FileMode.Append))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("=================================================");
                sb.AppendLine(DateTime.Now.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine(_service == null ? string.Empty : _service.ServiceName + " " + _service.InstanceName);
                sb.AppendLine(e.ToString());
                sb.AppendLine("=================================================");
                byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
                fs.Write(b, 0, b.Length);
            }
        }

        private void AddService(ManagedServiceBase service)
        {
            _service = service;
            Console.WriteLine("{0} service ({1}) is running.", service.ServiceName, service.InstanceName);
        }

        /// <summary>
        /// Disposing the service kills the child process and closes the database connection.
        /// </summary>
        private void Stop()
        {
            if (_service == null)
            {
                return; // Began termination before constructor finished
            }

            Console.WriteLine("Stopping {0} {1}", _service.ServiceName, _service.InstanceName);
            _service.Dispose();

            Console.WriteLine("All services stopped");
        }
    }
}
