/*
 * Each test writes a KeyValueDatabase.json into its own root, starts the program with redirected
 * output, and judges it by four things: what it prints, its exit code, the files it leaves under
 * the root and whether Redis answers on the chosen port. xUnit makes a new instance for every
 * test, so the port and folder set up in the constructor belong to one test, and Dispose removes
 * the folder. WaitUntilRunning reads standard output up to the readiness line, so any later
 * ReadToEnd sees only what follows it. Signal runs the kill command, and the default arguments
 * name /usr/bin/redis-server, so the tests need a POSIX host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using StackExchange.Redis;
using Xunit;

namespace NationalInstruments.Skyline.KeyValueDatabase.Tests
{
    /// <summary>
    /// Runs the built program as a user does: SKYLINE_ROOT at a temporary folder, redis-server on a free port.
    /// </summary>
    public sealed class KeyValueDatabaseProgramTests : IDisposable
    {
        /// <summary>
        /// Used as SKYLINE_ROOT and, through the default arguments, as Redis's --dir, so dump.rdb
        /// lands here too.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly int _port;

        public KeyValueDatabaseProgramTests()
        {
            // Binding to port 0 lets the OS pick an unused port. The listener stops at once so
            // that redis-server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Start writes the config file here, and File.WriteAllText does not create missing
            // folders.
            Directory.CreateDirectory(Path.Combine(_root, "Config"));
        }

        public void Dispose()
        {
            // The recursive delete removes the config, logs and Redis dump the test left behind.
            Directory.Delete(_root, true);
        }

        private string ConfigFile => Path.Combine(_root, "Config", "KeyValueDatabase.json");

        private Process Start(string section = "KeyValueDatabase", string port = null, params string[] args)
        {
            // The port goes in unquoted, so it becomes a JSON number: with _port 6400 the file
            // reads {"KeyValueDatabase": {"Redis.Port": 6400}}.
            File.WriteAllText(ConfigFile, "{\"" + section + "\": {\"Redis.Port\": " + (port ?? _port.ToString()) + "}}");
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "KeyValueDatabase"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.Environment["SKYLINE_ROOT"] = _root;
            // Each element is one argv entry, so the --args value reaches the program as one
            // argument, spaces included.
            foreach (string arg in args.Length > 0 ? args : new[] { "--path=/usr/bin/redis-server", $"--args=--port {_port} --bind 127.0.0.1 --dir {_root}" })
            {
                startInfo.ArgumentList.Add(arg);
            }

            return Process.Start(startInfo);
        }

        private static void WaitUntilRunning(Process program)
        {
            string line;
            // If the stream closes before a line ends with "is running.", line is null and the
            // assert below fails. A program that exits early therefore fails here instead of the
            // test going on.
            while ((line = program.StandardOutput.ReadLine()) != null && !line.EndsWith("is running.", StringComparison.Ordinal))
            {
            }

            Assert.NotNull(line);
        }

        private static void Signal(string signal, int processId)
        {
            // Waits for kill itself to finish, so the signal has been sent before the caller goes
            // on. "TERM" gives kill -TERM <pid>.
            Process.Start("kill", $"-{signal} {processId}").WaitForExit();
        }

        [Fact]
        public void ServesKeysSavesThemOnSigtermAndServesThemAgain()
        {
            Process program = Start();
            WaitUntilRunning(program);
            // The connection is closed before SIGTERM, so the keys exist only in the server.
            using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect($"127.0.0.1:{_port}"))
            {
                redis.GetDatabase().StringSet("first", "1");
                redis.GetDatabase().StringSet("second", "2");
            }

            Signal("TERM", program.Id);
            Assert.True(program.WaitForExit(30000));
            Assert.Contains("done", program.StandardOutput.ReadToEnd());
            Assert.Equal(0, program.ExitCode);
            // The default --dir is _root, so this file shows that Redis saved on shutdown.
            Assert.True(File.Exists(Path.Combine(_root, "dump.rdb")));

            // The second run uses the same root and port and must load the dump, so the keys come
            // back without being written again.
            program = Start();
            WaitUntilRunning(program);
            using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect($"127.0.0.1:{_port}"))
            {
                Assert.Equal("1", redis.GetDatabase().StringGet("first"));
                Assert.Equal("2", redis.GetDatabase().StringGet("second"));
            }

            // Stops the second instance so that its Redis does not outlive the test.
            Signal("TERM", program.Id);
            program.WaitForExit();
        }

        [Fact]
        public void RejectsBadArguments()
        {
            // An unknown argument only gets a warning, but a path that does not exist ends the run
            // with code 1.
            Process program = Start(args: new[] { "--unknown", "--path=/nonexistent" });
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            Assert.Contains("ignoring unknown argument: --unknown", output);
            Assert.Contains("Invalid path: /nonexistent", output);
            Assert.Equal(1, program.ExitCode);

            // This path names an existing file, the JSON just written, and the run must print it
            // and end with 254 instead of 1.
            program = Start(args: "--path=" + ConfigFile);
            output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            Assert.Contains(ConfigFile, output);
            Assert.Equal(254, program.ExitCode);
        }

        [Fact]
        public void EndsAndStopsRedisWhenItsConfigurationIsMissing()
        {
            // With the section named "Other" there is no KeyValueDatabase section, so the program
            // must end by itself and say so on standard error.
            Process program = Start("Other");
            Assert.True(program.WaitForExit(30000));
            Assert.Contains("KeyValueDatabase Configuration Missing", program.StandardError.ReadToEnd());
            // A refused connection shows that the Redis child was stopped as well.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", _port));
        }

        [Fact]
        public void ExitsWithTheExitCodeOfItsRedisChild()
        {
            Process program = Start();
            WaitUntilRunning(program);
            using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect($"127.0.0.1:{_port}"))
            {
                string info = redis.GetDatabase().Execute("INFO", "server").ToString();
                // INFO server contains a line such as process_id:4242. The digits are parsed so
                // the test can kill the Redis child directly.
                Signal("KILL", int.Parse(Regex.Match(info, @"process_id:(\d+)").Groups[1].Value));
            }

            Assert.True(program.WaitForExit(30000));
            // 137 is 128 + 9, the usual code for a process ended by SIGKILL, so the program must
            // pass on its child's status.
            Assert.Equal(137, program.ExitCode);
        }

        [Fact]
        public void LeavesACrashLogWhenTheServiceThrows()
        {
            // 70000 is above the highest port, 65535, and the test expects the thrown
            // ArgumentOutOfRangeException in the crash log.
            Process program = Start(port: "70000");
            program.WaitForExit();
            Assert.NotEqual(0, program.ExitCode);
            Assert.Contains("ArgumentOutOfRangeException", File.ReadAllText(Path.Combine(_root, "Logs", "crashlog_keyvaluedatabase.txt")));

            // The default arguments still start Redis on _port, and the test expects to reach it.
            // allowAdmin permits SHUTDOWN, connectRetry allows for slow startup, and
            // ShutdownMode.Never stops Redis without saving.
            using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect($"127.0.0.1:{_port},allowAdmin=true,connectRetry=10"))
            {
                redis.GetServer("127.0.0.1", _port).Shutdown(ShutdownMode.Never);
            }
        }
    }
}
