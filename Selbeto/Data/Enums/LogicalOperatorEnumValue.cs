/*
 * Converts LogicalOperatorEnum to and from the lowercase words "and" and "or". ToEnum matches
 * exact lowercase text and returns Uninitialized for null or anything else, such as "AND".
 * ToStringSql and ToString both give the same words back, and an empty string for any other
 * member, so ToString(ToEnum("or")) returns "or".
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidLogicalOperatorEnumException : Exception
    {
        public InvalidLogicalOperatorEnumException()
        {
        }
    }

    public static class LogicalOperatorEnumValue
    {
        public static LogicalOperatorEnum ToEnum(object value)
        {
            LogicalOperatorEnum e = LogicalOperatorEnum.Uninitialized;
            if (value == null)
                return e;

            switch (value.ToString())
            {
                case "and":
                    e = LogicalOperatorEnum.And;
                    break;

                case "or":
                    e = LogicalOperatorEnum.Or;
                    break;
            }

            return e;
        }

        public static string ToStringSql(LogicalOperatorEnum e)
        {
            switch(e)
            {
                case LogicalOperatorEnum.And:
                    return "and";
                case LogicalOperatorEnum.Or:
                    return "or";
            }

            return "";
        }

        public static string ToString(LogicalOperatorEnum e)
        {
            switch (e)
            {
                case LogicalOperatorEnum.And:
                    return "and";
                case LogicalOperatorEnum.Or:
                    return "or";
            }

            return "";
        }
    }
}
