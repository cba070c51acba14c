/*
 * Maps an integer code, given as any object whose text is an integer, to
 * AssociationAuthorFilterEnum. 1, 2 and 3 select the three filters, while null or any other
 * integer gives Uninitialized.
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidAssociationAuthorFilterEnumException : Exception
    {
        public InvalidAssociationAuthorFilterEnumException()
        {
        }
    }

    public static class AssociationAuthorFilterEnumValue
    {
        public static AssociationAuthorFilterEnum ToEnum(object value)
        {
            if (value == null)
                return AssociationAuthorFilterEnum.Uninitialized;

            AssociationAuthorFilterEnum e = AssociationAuthorFilterEnum.Uninitialized;
            // int.Parse throws FormatException for non-integer text such as "abc", so only null
            // and unknown integers fall back without an error.
            switch (int.Parse(value.ToString()))
            {
                case 1:
                    e = AssociationAuthorFilterEnum.AssociationsCreatedByAnyone;
                    break;

                case 2:
                    e = AssociationAuthorFilterEnum.AssociationsCreatedForMyThemes;
                    break;

                case 3:
                    e = AssociationAuthorFilterEnum.AssociationsCreatedByMe;
                    break;
            }

            return e;
        }
    }
}
