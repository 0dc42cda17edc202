/*
 * App names; Launcher, the only one, is written by name into the launch arguments.
 */
namespace Torritix.Common.Enums
{
    public enum EnumToadShortAppName
    {
        Launcher
    }
}
