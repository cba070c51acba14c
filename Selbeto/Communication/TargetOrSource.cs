/*
 * Unlike the Data enums, it has no Uninitialized member, so Application is 0.
 */
namespace Selbeto.Communication {
    public enum TargetOrSource {
        Application,
        Server
    }
}
