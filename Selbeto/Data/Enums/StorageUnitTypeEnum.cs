/*
 * The four storage kinds are 1 to 4; Uninitialized is 0.
 */
namespace Selbeto.Data.Enums {
    public enum StorageUnitTypeEnum {
        Uninitialized,
        Local,
        AnotherLocal,
        Dropbox,
        GoogleDrive
    }
}
