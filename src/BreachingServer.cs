using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace AegisBreaching;

/// <summary>
/// The server side of the charge: assigns BreachingSystem's hooks to place, arm, tick and detonate charges.
/// </summary>
public class BreachingServer : ModSystem
{
    /// <summary>
    /// Seconds from arming to detonation, longer than the 3 s the client's beep rhythm counts down from.
    /// </summary>
    const float fuseSeconds = 5;

    /// <summary>
    /// Fall acceleration of a detached charge, in blocks per second².
    /// </summary>
    const float gravity = 9.81f;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        var system = api.ModLoader.GetModSystem<BreachingSystem>();
        system.PlaceCharge = placeCharge;
        system.BeginArming = beginArming;
        system.ArmCharge = armCharge;
        system.TickCharge = tickCharge;
    }

    /// <summary>
    /// Places a charge in the air cell in front of the clicked face, fixed to the clicked block.
    /// </summary>
    void placeCharge(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel)
    {
        if (byEntity is not EntityPlayer { Player: { } player }) return;
        var accessor = byEntity.World.BlockAccessor;
        var pos = blockSel.Position.AddCopy(blockSel.Face);
        if (accessor.GetBlock(pos).Id != 0) return;
        var target = accessor.GetBlock(blockSel.Position);
        accessor.SetBlock(byEntity.World.GetBlock(new AssetLocation("aegisbreaching", "breachingcharge-" + blockSel.Face.Opposite.Code)).Id, pos);
        var charge = (BlockEntityCharge)accessor.GetBlockEntity(pos)!;
        charge.OwnerUid = player.PlayerUID;
        charge.Target = new ItemStack(target);
        charge.MarkDirty(true);
        slot.TakeOut(1);
        slot.MarkDirty();
    }

    /// <summary>
    /// A detached, unarmed charge goes back to the player as an item. Otherwise only the owner may start arming an
    /// unarmed, attached charge.
    /// </summary>
    bool beginArming(BlockEntityCharge charge, IPlayer player)
    {
        var world = charge.Api.World;
        if (charge.Detached && !charge.Armed)
        {
            player.Entity.TryGiveItemStack(new ItemStack(world.GetItem(((BlockCharge)charge.Block).ChargeItemCode)));
            world.BlockAccessor.SetBlock(0, charge.Pos);
            return false;
        }
        if (charge.Armed || charge.Detached || charge.OwnerUid != player.PlayerUID) return false;
        charge.ArmingPlayerUid = player.PlayerUID;
        charge.ArmingStartedMs = world.ElapsedMilliseconds;
        return true;
    }

    void armCharge(BlockEntityCharge charge, IPlayer player)
    {
        charge.Armed = true;
        charge.FuseRemaining = fuseSeconds;
        charge.Api.World.PlaySoundAt(((BlockCharge)charge.Block).ArmSound, charge.Pos, 0, null, false);
        charge.MarkDirty(true);
    }

    /// <summary>
    /// Detaches a charge whose block is gone or changed, lets a detached charge fall to the floor of its cell, and
    /// runs the fuse of an armed one.
    /// </summary>
    void tickCharge(BlockEntityCharge charge, float dt)
    {
        var world = charge.Api.World;
        var fixedPos = charge.Pos.AddCopy(BlockFacing.FromCode(charge.Block.Variant["side"]));
        if (!charge.Detached && world.BlockAccessor.GetBlock(fixedPos).Id != charge.Target?.Id)
        {
            charge.Detached = true;
            charge.MarkDirty(true);
        }
        // The charge rests where its first box meets the floor of its cell.
        var floor = -charge.Block.SelectionBoxes[0].Y1;
        if (charge.Detached && charge.MeshOffset.Y > floor)
        {
            charge.FallVelocity += gravity * dt;
            charge.MeshOffset.Y = Math.Max(floor, charge.MeshOffset.Y - charge.FallVelocity * dt);
            if (charge.MeshOffset.Y == floor) charge.FallVelocity = 0;
            charge.MarkDirty(true);
        }
        if (!charge.Armed) return;
        charge.FuseRemaining -= dt;
        if (charge.FuseRemaining > 0) return;

        ChargeEffects.SpawnDetonation(world, charge.EffectPosition);
        world.PlaySoundAt(((BlockCharge)charge.Block).DetonationSound, charge.Pos, 0, null, false);
        world.BlockAccessor.SetBlock(0, charge.Pos);
        if (!charge.Detached) world.BlockAccessor.BreakBlock(fixedPos, null);
    }
}
