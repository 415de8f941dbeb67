/*
 * Charges the axe one durability point per felling when impact placement is on, and clears the
 * caller's toolStillOk flag if that damage breaks the axe.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace FallingTree
{
    internal static class DurabilityPolicy
    {
        
        internal static bool OnceMode => FallingEntityPatch.PlaceOnImpact;

        internal static void DamageOnceIfNeeded(ItemAxe axe, IWorldAccessor world, Entity byEntity, ItemSlot itemslot, bool toolDamagesOnBlockBreak, bool anyWood, ref bool toolStillOk)
        {
            if (!(toolDamagesOnBlockBreak && anyWood && OnceMode)) return;
            if (!toolStillOk) return;

            axe.DamageItem(world, byEntity, itemslot, 1);
            // An empty slot after damaging means the axe broke, so toolStillOk tells the caller to
            // stop using it.
            if (itemslot.Itemstack == null) toolStillOk = false;
        }
    }
}
