/*
 * Pairs a numeric status code with a title and provides a fixed catalogue of shared status
 * instances. ToMessage turns a status into a DA_Status that carries only the code, while ToLog
 * formats both parts for logging. The catalogue groups codes by range: 100 to 107 for login, 540
 * to 542 for message processing and 550 to 555 for synchronization. Because the catalogue entries
 * are shared and their fields are public, assigning to Code or Title changes that status
 * everywhere.
 */
using Selbeto.Communication.Api.MessageBodies;

namespace Selbeto.Communication.Api
{
    public class StatusMessage
    {
        public int Code;
        public string Title;

        /// <summary>
        /// The title is not copied, so the receiver sees only the number.
        /// </summary>
        public DA_Status ToMessage()
        {
            return new DA_Status
            {
                code = Code,
            };
        }

        public string ToLog()
        {
            // LoginFailed logs as 105:LoginFailed.
            return Code + ":" + Title;
        }
    }

    public static class StatusFactory
    {
        public static readonly StatusMessage LoginEmpty = new StatusMessage(){Code = 100, Title = "LoginEmpty"};
        public static readonly StatusMessage LoginEmptyEmail = new StatusMessage() { Code = 101, Title = "LoginEmptyEmail" };
        public static readonly StatusMessage LoginEmptyPassword = new StatusMessage() { Code = 102, Title = "LoginEmptyPassword" };
        public static readonly StatusMessage LoginWhenNeitherServiceNorWeb = new StatusMessage() { Code = 103, Title = "LoginWhenNeitherServiceNorWeb" };
        public static readonly StatusMessage LoginServiceUnreachable = new StatusMessage() { Code = 104, Title = "LoginServiceUnreachable" };
        public static readonly StatusMessage LoginFailed = new StatusMessage() { Code = 105, Title = "LoginFailed" };
        public static readonly StatusMessage LoginLocalFailed = new StatusMessage() { Code = 106, Title = "LoginLocalFailed" };
        public static readonly StatusMessage LoginInProgress = new StatusMessage() { Code = 107, Title = "LoginInProgress" };

        public static readonly StatusMessage MessageAlreadyProcessed = new StatusMessage() { Code = 540, Title = "MessageAlreadyProcessed" };
        public static readonly StatusMessage SendboxError = new StatusMessage() { Code = 541, Title = "SendboxProcessingError" };
        public static readonly StatusMessage InvalidIconFormat = new StatusMessage() { Code = 542, Title = "InvalidIconFormat" };

        /// <summary>
        /// A plain int, not a StatusMessage. ReadServerMessage starts synchronizationCode at -1,
        /// but an unparsable value there becomes 0 and so equals this constant.
        /// </summary>
        public const int SynchronizationCodeUninitialized = 0;
        public static readonly StatusMessage SynchronizationMalformedMessage = new StatusMessage() { Code = 550, Title = "SynchronizationMalformedMessage" };
        public static readonly StatusMessage SynchronizationMessageOutdated = new StatusMessage() { Code = 551, Title = "SynchronizationMessageOutdated" };
        public static readonly StatusMessage SynchronizationInsufficientRights = new StatusMessage() { Code = 552, Title = "SynchronizationInsufficientRights" };
        public static readonly StatusMessage SynchronizationEntityUnknown = new StatusMessage() { Code = 553, Title = "SynchronizationEntityUnknown" };
        public static readonly StatusMessage SynchronizationResourceUnknown = new StatusMessage() { Code = 554, Title = "SynchronizationResourceUnknown" };
        public static readonly StatusMessage SynchronizationThemeUnknown = new StatusMessage() { Code = 555, Title = "SynchronizationThemeUnknown" };
    }
}
