// Stand-in for the message-bus libraries (NationalInstruments.Skyline.MessageBus): only the members the service calls.
// The message bus's shutdown request is stood in for by SIGTERM to the process.
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;

namespace NationalInstruments.Skyline.MessageBus
{
    public enum ServiceState
    {
        Live,
        FatalError
    }

    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public bool NoConfigurationRequest { get; set; }

        public List<string> ConfigurationSections { get; set; }
    }

    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;
        private readonly ManualResetEvent _shutdownEvent;
        private readonly PosixSignalRegistration _terminateRegistration;
        private ServiceState _currentState;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            _shutdownEvent = shutdownEvent;
            _terminateRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                Shutdown();
            });
        }

        public string ServiceName => _builder.ServiceName;

        public string InstanceName => Environment.MachineName;

        protected ServiceState CurrentState
        {
            get => _currentState;
            set
            {
                _currentState = value;
                if (value == ServiceState.FatalError)
                {
                    _shutdownEvent.Set(); // Nothing can reconfigure the service here.
                }
            }
        }

        protected void Initialize()
        {
            if (_builder.NoConfigurationRequest)
            {
                return;
            }

            List<SectionKeyValues> sections = new List<SectionKeyValues>();
            foreach (string file in Directory.GetFiles(SkylinePathConstants.ConfigDirectory, "*.json"))
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    foreach (JsonProperty section in document.RootElement.EnumerateObject())
                    {
                        if (!_builder.ConfigurationSections.Contains(section.Name))
                        {
                            continue;
                        }

                        Dictionary<string, string> keyValues = new Dictionary<string, string>();
                        foreach (JsonProperty keyValue in section.Value.EnumerateObject())
                        {
                            keyValues[keyValue.Name] = keyValue.Value.ValueKind == JsonValueKind.String ? keyValue.Value.GetString() : keyValue.Value.GetRawText();
                        }

                        sections.Add(new SectionKeyValues(section.Name, keyValues));
                    }
                }
            }

            Error error = TrySetConfiguration(sections);
            if (error != null)
            {
                TraceLogger.Error(error.ToString());
                CurrentState = ServiceState.FatalError;
            }
            else
            {
                CurrentState = ServiceState.Live;
            }
        }

        protected abstract Error TrySetConfiguration(List<SectionKeyValues> sections);

        protected virtual void Shutdown()
        {
            _shutdownEvent.Set();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _terminateRegistration.Dispose();
            }
        }
    }

    public sealed class ErrorCode
    {
        private readonly string _name;

        private ErrorCode(string name)
        {
            _name = name;
        }

        public static ErrorCode Register(string category, string name)
        {
            return new ErrorCode(category + "." + name);
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public static class Console
    {
        public static void WriteLine(object value)
        {
            System.Console.WriteLine(value);
        }

        public static void WriteLine(string format, params object[] args)
        {
            System.Console.WriteLine(format, args);
        }
    }

    public static class TraceLogger
    {
        public static void Error(string message)
        {
            System.Console.Error.WriteLine(message);
        }
    }
}
