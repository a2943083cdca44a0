// Stand-in for the message-bus libraries (NationalInstruments.Skyline.SkylineMessageLibrary): only the members the service calls.
using NationalInstruments.Skyline.MessageBus;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    public class Error
    {
        private readonly ErrorCode _code;

        public Error(ErrorCode code)
        {
            _code = code;
        }

        public override string ToString()
        {
            return "Error " + _code;
        }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public class SectionKeyValues
    {
        public SectionKeyValues(string name, Dictionary<string, string> keyValues)
        {
            Name = name;
            KeyValues = keyValues;
        }

        public string Name { get; }

        public Dictionary<string, string> KeyValues { get; }
    }
}
