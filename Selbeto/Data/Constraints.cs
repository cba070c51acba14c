/*
 * Upper bound of 255 on resource title length, shared as a const.
 */
namespace Selbeto.Data {
    public static class Constraints {
        public const int ResourceTitleMaxLength = 255;
    }
}
