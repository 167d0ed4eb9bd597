/*
 * Handles the placed charge block: it reads the charge item and sound codes from block attributes
 * and passes right-click arming to the BlockEntityCharge at the same position. While that entity
 * reports Armed, the block cannot be mined, skips base break and explosion handling, and drops
 * nothing. Through IClaimBreakInteraction it reports the neighbouring block the charge sits
 * against as the break position, or its own position once the charge is detached. Selection and
 * collision boxes are moved by the entity's MeshOffset, and attached charges get a minimum box
 * depth on the face they rest against.
 */
using System;
using System.Linq;
using AegisClaims;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace AegisBreaching;

public class BlockCharge : Block, IClaimBreakInteraction
{
    /// <summary>
    /// Minimum depth, in block units, that a selection box keeps against the attached face; e.g. a
    /// "north" charge whose box ends at Z2 = 0.02 is widened to Z2 = 0.08.
    /// </summary>
    const float selectionMargin = 0.08f;
    
    public AssetLocation ChargeItemCode { get; private set; } = null!;
    public AssetLocation ArmSound { get; private set; } = null!;
    public AssetLocation CountdownSound { get; private set; } = null!;
    public AssetLocation DetonationSound { get; private set; } = null!;

    WorldInteraction[] interactions = [];
    WorldInteraction[] pickupInteractions = [];

    public override void OnLoaded(ICoreAPI api)
    {
        // Codes without a domain prefix take this block's domain.
        ChargeItemCode = AssetLocation.Create(Attributes["chargeItem"].AsString(), Code.Domain);
        ArmSound = AssetLocation.Create(Attributes["armSound"].AsString(), Code.Domain);
        CountdownSound = AssetLocation.Create(Attributes["countdownSound"].AsString(), Code.Domain);
        DetonationSound = AssetLocation.Create(Attributes["detonationSound"].AsString(), Code.Domain);
        base.OnLoaded(api);

        // Help arrays are only built on the client, so on the server both stay empty;
        // ObjectCacheUtil shares one array per key across every block of this class.
        if (api.Side == EnumAppSide.Client)
        {
            interactions = ObjectCacheUtil.GetOrCreate<WorldInteraction[]>(api, "aegisbreaching:charge-help", () => [
                new WorldInteraction { MouseButton = EnumMouseButton.Right, ActionLangCode = "aegisbreaching:blockhelp-arm" }
            ]);
            pickupInteractions = ObjectCacheUtil.GetOrCreate<WorldInteraction[]>(api, "aegisbreaching:pickup-help", () => [
                new WorldInteraction { MouseButton = EnumMouseButton.Right, ActionLangCode = "aegisbreaching:blockhelp-pickup" }
            ]);
        }
    }

    /// <summary>
    /// Attached charges step one block toward the face named by the "side" variant and pass that
    /// position through GetHealthPosition; e.g. side "north" at (5,10,5) looks up (5,10,4).
    /// </summary>
    public BlockPos GetBreakInteractionPosition(IWorldAccessor world, BlockPos pos)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCharge charge && charge.Detached) return pos;
        return world.GetHealthPosition(pos.AddCopy(BlockFacing.FromCode(Variant["side"])));
    }

    /// <summary>
    /// Returning true keeps the hold going so Step, Stop and Cancel calls follow; without a charge
    /// entity it returns false and the interaction ends.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCharge charge) return false;
        charge.BeginArming(byPlayer);
        return true;
    }

    /// <summary>
    /// The hold continues only while StepArming returns true, which also ends the session once
    /// arming completes.
    /// </summary>
    public override bool OnBlockInteractStep(
        float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityCharge charge
           && charge.StepArming(secondsUsed, byPlayer);

    public override void OnBlockInteractStop(
        float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityCharge charge)
            charge.CancelArming(byPlayer);
    }

    /// <summary>
    /// Always allows the cancel after dropping any arming session this player owns.
    /// </summary>
    public override bool OnBlockInteractCancel(
        float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityCharge charge)
            charge.CancelArming(byPlayer);
        return true;
    }

    /// <summary>
    /// Returning the resistance unchanged means mining makes no progress on an armed charge.
    /// </summary>
    public override float OnGettingBroken(
        IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
    {
        if (player.Entity.World.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityCharge charge
            && charge.Armed)
            return remainingResistance;

        return base.OnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter);
    }

    /// <summary>
    /// Armed charges return before the base call, so breaking neither removes them nor spawns
    /// drops.
    /// </summary>
    public override void OnBlockBroken(
        IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCharge charge && charge.Armed) return;
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    /// <summary>
    /// Same guard as breaking: an explosion does not remove an armed charge.
    /// </summary>
    public override void OnBlockExploded(
        IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, string? ignitedByPlayerUid)
    {
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCharge charge && charge.Armed) return;
        base.OnBlockExploded(world, pos, explosionCenter, blastType, ignitedByPlayerUid);
    }

    /// <summary>
    /// An unarmed charge gives back exactly one charge item; an armed one gives nothing.
    /// </summary>
    public override ItemStack[] GetDrops(
        IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1f)
        => world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCharge charge && charge.Armed
            ? []
            : [new ItemStack(world.GetItem(ChargeItemCode))];

    /// <summary>
    /// Picking the block yields the charge item, matching what GetDrops returns.
    /// </summary>
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        => new(world.GetItem(ChargeItemCode));

    /// <summary>
    /// Help is only offered for unarmed charges: the pickup prompt when detached, the arm prompt
    /// otherwise.
    /// </summary>
    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        => world.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityCharge charge && !charge.Armed
            ? charge.Detached ? pickupInteractions : interactions
            : base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);

    /// <summary>
    /// Detached charges collide using their selection boxes shifted by MeshOffset; attached ones
    /// keep the block's default collision boxes.
    /// </summary>
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        => blockAccessor.GetBlockEntity(pos) is BlockEntityCharge { Detached: true } charge
            ? SelectionBoxes.Select(box => box.Clone().Translate(charge.MeshOffset)).ToArray()
            : base.GetCollisionBoxes(blockAccessor, pos);

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        // Each box is cloned before being moved, so the boxes returned by the base call are not
        // changed.
        var original = base.GetSelectionBoxes(blockAccessor, pos);
        if (blockAccessor.GetBlockEntity(pos) is not BlockEntityCharge charge) return original;
        Cuboidf[] selectionBoxes = new Cuboidf[original.Length];
        for (var i = 0; i < original.Length; i++)
        {
            Cuboidf box = original[i].Clone().Translate(charge.MeshOffset);
            // Attached charges stretch the box toward the block's inside, e.g. "south" lowers Z1
            // to at most 0.92; detached charges instead keep at least 0.08 of height.
            if (!charge.Detached)
            {
                switch (Variant["side"])
                {
                    case "north": box.Z2 = Math.Max(box.Z2, selectionMargin); break;
                    case "south": box.Z1 = Math.Min(box.Z1, 1 - selectionMargin); break;
                    case "west": box.X2 = Math.Max(box.X2, selectionMargin); break;
                    case "east": box.X1 = Math.Min(box.X1, 1 - selectionMargin); break;
                    case "down": box.Y2 = Math.Max(box.Y2, selectionMargin); break;
                    case "up": box.Y1 = Math.Min(box.Y1, 1 - selectionMargin); break;
                }
            }
            else box.Y2 = Math.Max(box.Y2, selectionMargin);
            selectionBoxes[i] = box;
        }
        return selectionBoxes;
    }
}
