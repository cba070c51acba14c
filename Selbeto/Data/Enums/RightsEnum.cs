/*
 * Icon, Follow, User and Owner take 1 to 4 in that order; Uninitialized is 0.
 */
namespace Selbeto.Data.Enums {
    public enum RightsEnum {
        Uninitialized,
        Icon,
        Follow,
        User,
        Owner
    }
}
