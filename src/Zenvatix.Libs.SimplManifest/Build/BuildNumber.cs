/*
 * Holds the build number as a compile-time string constant.
 */
namespace Zenvatix.Libs.SimplManifest.Build
{
    internal class BuildNumber
    {
        public const string BuildNo = "237";
    }
}
