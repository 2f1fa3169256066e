/*
 * Maps a native encounter source and a ticket from 0 to 99 to an ambient encounter, replacing a
 * few low tickets with other mobs.
 */
namespace MineKnuckle;

static class AmbientEcologyRules
{
    internal const int MaxPending = 48, MaxEncounters = 6;

    internal static AmbientEncounter Choose(NativeEncounterSource source, int ticket)
    {
        if (ticket < 0 || ticket >= 100) return AmbientEncounter.Native;
        if (source == NativeEncounterSource.Bloodbug)
            return ticket < 8 ? AmbientEncounter.Horseman : AmbientEncounter.Native;
        // Ground enemies: tickets 0–8 give a creeper, 9–11 a skeleton, and 12–99 stay native.
        if (source == NativeEncounterSource.GroundEnemy)
            return ticket < 9 ? AmbientEncounter.Creeper :
                ticket < 12 ? AmbientEncounter.Skeleton : AmbientEncounter.Native;
        return AmbientEncounter.Native;
    }
}
