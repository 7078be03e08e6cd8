/*
 * Three fixed names under the Windows Local\ prefix, which scopes kernel object names to the
 * current session.
 */
namespace LockSee
{
    internal static class AppIds
    {
        public const string Mutex = @"Local\LockSee.SingleInstance";
        public const string RevealEvent = @"Local\LockSee.Reveal";
        public const string QuitEvent = @"Local\LockSee.Quit";
    }
}
