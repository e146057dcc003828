// Stand-in support: the licence state of the two commercial mail library stand-ins
// (Chilkat, Quiksoft EasyMail). No key unlocks them; only a test of this project may set the switch.
namespace Stubs
{
    internal static class StubLicence
    {
        /// <summary>Set by the tests alone (InternalsVisibleTo); nothing else sets it.</summary>
        internal static bool Unlocked;

        internal static void Check()
        {
            if (!Unlocked) throw new System.InvalidOperationException("The component is not licensed.");
        }
    }
}
