/*
 * Maps integer codes to PublishingStrategyEnum: 1 Private, 2 Icon, 3 Follow, 4 Classify.
 * RequiredPublishingStrategyEnumConverter passes in the integer it parsed, so a JSON 5 there ends
 * in InvalidPublishingStrategyEnumValuesException rather than the converter's own exception.
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidPublishingStrategyEnumValuesException : Exception
    {
        public InvalidPublishingStrategyEnumValuesException()
        {

        }
    }

    public static class PublishingStrategyEnumValues
    {
        /// <summary>
        /// Only 1 to 4 are accepted; other values throw.
        /// </summary>
        public static PublishingStrategyEnum ToEnum(int value)
        {
            switch (value)
            {
                case 1:
                    return PublishingStrategyEnum.Private;
                case 2:
                    return PublishingStrategyEnum.Icon;
                case 3:
                    return PublishingStrategyEnum.Follow;
                case 4:
                    return PublishingStrategyEnum.Classify;
                default:
                    throw new InvalidPublishingStrategyEnumValuesException();
            }
        }
    }
}
