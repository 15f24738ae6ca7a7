/*
 * Pairs a ship entrance with an interior entrance, plus id and two flags.
 */
namespace BelmeTia
{
    sealed class DoorPair
    {
        internal EntranceTeleport Ship, Interior;
        internal int Id;
        internal bool Active, Reported;
    }
}
