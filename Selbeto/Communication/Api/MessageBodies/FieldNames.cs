/*
 * JSON key strings for storage fields; MountPoint is "storageUnitMountPoint", not "mountPoint".
 */
namespace Selbeto.Communication.Api.MessageBodies {
    public static class FieldNames {
        public const string StorageUnit = "storageUnit";
        public const string Path = "path";
        public const string MountPoint = "storageUnitMountPoint";
        public const string Url = "url";
    }
}
