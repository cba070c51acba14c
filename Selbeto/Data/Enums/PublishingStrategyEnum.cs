/*
 * Private is 1 through Classify at 4; Uninitialized, at 0, is the unset default.
 */
namespace Selbeto.Data.Enums {
    public enum PublishingStrategyEnum {
        Uninitialized,
        Private,
        Icon,
        Follow,
        Classify
    }
}
