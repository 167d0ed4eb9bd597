/*
 * Registers the item, block and block entity classes under one shared class name and exposes
 * nullable hooks for placing, ticking, beginning and completing arming. Callers invoke them with
 * ?., so an unassigned hook does nothing, and Dispose clears all four.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace AegisBreaching;

public class BreachingSystem : ModSystem
{
    public const float DefaultArmingSeconds = 3;
    public float ArmingSeconds = DefaultArmingSeconds;
    public Action<ItemSlot, EntityAgent, BlockSelection>? PlaceCharge;
    public Action<BlockEntityCharge, float>? TickCharge;
    public Func<BlockEntityCharge, IPlayer, bool>? BeginArming;
    public Action<BlockEntityCharge, IPlayer>? ArmCharge;

    public override void Start(ICoreAPI api)
    {
        api.RegisterItemClass("AegisBreachingCharge", typeof(ItemBreachingCharge));
        api.RegisterBlockClass("AegisBreachingCharge", typeof(BlockCharge));
        api.RegisterBlockEntityClass("AegisBreachingCharge", typeof(BlockEntityCharge));
    }

    public override void Dispose()
    {
        PlaceCharge = null;
        TickCharge = null;
        BeginArming = null;
        ArmCharge = null;
    }
}
