/*
 * Something given a settable logger and a FullLog switch.
 */
namespace Common.Logger
{
    public interface ILoggerConsumer
    {
        ILogger Logger { get; set; }
        bool FullLog { get; set; }
    }
}
