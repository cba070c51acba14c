/*
 * Maps locale text to LangEnum by an exact, case-sensitive match against nine codes. Unknown text
 * and null return Uninitialized instead of throwing, so "fr-FR" or "FR_FR" become Uninitialized
 * without an error.
 */
using System;

namespace Selbeto.Data.Enums
{
    public class InvalidLangEnumValueException : Exception
    {
        public InvalidLangEnumValueException()
        {
        }
    }

    public static class LangEnumValues
    {
        public static LangEnum ToEnum(string value)
        {
            switch (value)
            {
                case "fr_FR":
                    return LangEnum.fr_FR;
                case "en_US":
                    return LangEnum.en_US;
                case "en_GB":
                    return LangEnum.en_GB;
                case "de_DE":
                    return LangEnum.de_DE;
                case "ja":
                    return LangEnum.ja;
                case "ko_KR":
                    return LangEnum.ko_KR;
                case "zh_CN":
                    return LangEnum.zh_CN;
                case "es_ES":
                    return LangEnum.es_ES;
                case "pt_PT" :
                    return LangEnum.pt_PT;
                default:
                    // Callers must check for Uninitialized themselves to detect an unsupported
                    // language.
                    return LangEnum.Uninitialized;
            }
        }
    }
}
