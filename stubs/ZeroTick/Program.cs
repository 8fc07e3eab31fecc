/*
 * Stand-in for ZeroTick.exe, the app that this setup installs and launches; the real app is not in
 * this repository. It starts and ends, so that the build ships a ZeroTick.exe beside
 * ZeroTickSetup.exe for Install to copy.
 */
namespace ZeroTick
{
    internal static class Program
    {
        private static void Main()
        {
        }
    }
}
