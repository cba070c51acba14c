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
        /// The int is printed and parsed back unchanged, so only 1 to 4 are accepted and other
        /// values throw.
        /// </summary>
        public static PublishingStrategyEnum ToEnum(int value)
        {
            switch (int.Parse(value.ToString()))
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
