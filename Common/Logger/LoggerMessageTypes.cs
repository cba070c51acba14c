/*
 * FileLogger writes the member name, in brackets, on each log line.
 */
namespace Common.Logger
{
    public enum LoggerMessageTypes
    {
        Debug,
        Info,
        Conf,
        Warning,
        Error,
        Exception,
        EVENT,
        SYNCERROR,
        Received,
        Sent,
        Inbox,
        ApplicationMessageRead,
        ApplicationMessageSent
    }
}
