/*
 * Requires all six flags true and a distance from 0 to 3, inclusive.
 */
namespace TheFinalQuota;

public static class DoorTransferPolicy
{
    public static bool Allowed(bool mode, bool alive, bool inside, bool indoorDoor, bool held, bool owns, float distance)
        => mode && alive && inside && indoorDoor && held && owns && distance >= 0 && distance <= 3f;
}
