/*
 * Holds the version and release numbers as compile-time integer constants.
 */
namespace DaemonComponents
{
    public class CurrentVersionAndRelease
    {
        public const int VERSION = 0;
        public const int RELEASE = 12;
    }
}
