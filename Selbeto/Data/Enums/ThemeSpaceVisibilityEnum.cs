/*
 * Private, ThemeTree and Public are 1 to 3; Uninitialized is 0.
 */
namespace Selbeto.Data.Enums {
    public enum ThemeSpaceVisibilityEnum {
        Uninitialized,
        Private,
        ThemeTree,
        Public
    }
}
