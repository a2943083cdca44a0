/*
 * Registers the configuration error code that the service returns when connection setup fails.
 */
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.KeyValueDatabase
{
    internal static class ErrorCodes
    {
        public static readonly ErrorCode InvalidConfiguration = ErrorCode.Register("KeyValueDatabase", "InvalidConfiguration");
    }
}
