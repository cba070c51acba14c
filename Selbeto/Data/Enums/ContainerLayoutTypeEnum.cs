/*
 * Uninitialized is explicitly 0, so freespace is 1, list 2 and tabs 3.
 */
namespace Selbeto.Data.Enums {
    public enum ContainerLayoutTypeEnum {
        Uninitialized = 0,
        freespace,
        list,
        tabs
    }
}
