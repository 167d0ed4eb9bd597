/*
 * Handles the held charge item: using it on an existing charge starts an arming session tracked
 * per entity, while using it on any other block asks the server's PlaceCharge hook to place a new
 * charge. The session lasts only while the holder keeps pointing at that same charge.
 */
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace AegisBreaching;

public class ItemBreachingCharge : Item
{
    /// <summary>
    /// Maps each entity to the charge it is arming; weak keys do not keep entities alive, and each
    /// entity has at most one entry.
    /// </summary>
    readonly ConditionalWeakTable<EntityAgent, BlockEntityCharge> heldCharges = new();

    public override void OnHeldInteractStart(
        ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel,
        bool firstEvent, ref EnumHandHandling handling)
    {
        // Default item use is always suppressed, whether or not a charge is hit.
        handling = EnumHandHandling.PreventDefault;
        if (blockSel != null && byEntity.World.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityCharge charge)
        {
            if (firstEvent && byEntity is EntityPlayer { Player: { } player })
            {
                // The old entry is removed first, because ConditionalWeakTable.Add throws on a key
                // that is already present.
                stopArming(byEntity);
                if (charge.BeginArming(player)) heldCharges.Add(byEntity, charge);
            }
            return;
        }
        if (firstEvent && blockSel != null && api.Side == EnumAppSide.Server)
            api.ModLoader.GetModSystem<BreachingSystem>().PlaceCharge?.Invoke(slot, byEntity, blockSel);
    }

    public override bool OnHeldInteractStep(
        float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel)
    {
        if (!heldCharges.TryGetValue(byEntity, out var charge)) return false;
        // Looking away from the charge, or at nothing, ends the session.
        if (blockSel?.Position.Equals(charge.Pos) != true)
        {
            stopArming(byEntity);
            return false;
        }
        return byEntity is EntityPlayer { Player: { } player } && charge.StepArming(secondsUsed, player);
    }

    public override void OnHeldInteractStop(
        float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel)
        => stopArming(byEntity);

    public override bool OnHeldInteractCancel(
        float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel,
        EnumItemUseCancelReason cancelReason)
    {
        stopArming(byEntity);
        return true;
    }

    /// <summary>
    /// Cancels the charge's session for that player, then forgets the entry; does nothing if no
    /// session is recorded.
    /// </summary>
    void stopArming(EntityAgent entity)
    {
        if (!heldCharges.TryGetValue(entity, out var charge)) return;
        if (entity is EntityPlayer { Player: { } player }) charge.CancelArming(player);
        heldCharges.Remove(entity);
    }
}
