/*
 * And is 1 and Or is 2; Uninitialized, at 0, is the default of an unset field.
 */
namespace Selbeto.Data.Enums {
    public enum LogicalOperatorEnum {
        Uninitialized,
        And,
        Or
    }
}
