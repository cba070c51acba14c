/*
 * Url, Note and File are 1 to 3; Uninitialized is 0.
 */
namespace Selbeto.Data.Enums {
    public enum ResourceTypeEnum {
        Uninitialized,
        Url,
        Note,
        File
    }
}
