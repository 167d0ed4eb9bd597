/*
 * Builds a stub game on one side with the mod's assembly loaded, a rock at Wall, two players and a
 * slot holding two charge items. Press and Hold call the item's held-interaction start and step.
 * Place and Arm chain these with ticks to reach each charge state.
 */
using StubHost;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace AegisBreaching.Tests;

/// <summary>
/// One side with the mod loaded, a rock wall, two players and two charge items.
/// </summary>
class TestWorld
{
    public readonly StubGame Game;
    public readonly StubPlayer Owner, Other;
    /// <summary>
    /// ChargePos sits one block toward negative Z from the wall.
    /// </summary>
    public readonly BlockPos Wall = new(0, 0, 0), ChargePos = new(0, 0, -1);
    public readonly ItemSlot Slot = new();

    public TestWorld(EnumAppSide side = EnumAppSide.Server)
    {
        Game = new StubGame(side);
        Game.Load(typeof(BreachingSystem).Assembly, AppContext.BaseDirectory);
        Game.SetBlock(Game.AddBlock(new Block { Code = new("game", "rock") }).Id, Wall);
        (Owner, Other) = (new("owner", Game), new("other", Game));
        Slot.Itemstack = new(Item, 2);
    }

    /// <summary>
    /// Expects the mod's charge item to be the first item registered.
    /// </summary>
    public ItemBreachingCharge Item => (ItemBreachingCharge)Game.Items[0];
    public BlockCharge ChargeBlock => (BlockCharge)Game.GetBlock(new AssetLocation("aegisbreaching", "breachingcharge-south"));
    public BlockEntityCharge? Charge => Game.GetBlockEntity(ChargePos) as BlockEntityCharge;
    /// <summary>
    /// Every selection reports the north face, whatever position is given.
    /// </summary>
    public BlockSelection At(BlockPos pos) => new() { Position = pos, Face = BlockFacing.FromCode("north") };

    public void Press(StubPlayer player, BlockPos pos)
    {
        var handling = EnumHandHandling.NotHandled;
        Item.OnHeldInteractStart(Slot, player.Entity, At(pos), null, true, ref handling);
    }

    public bool Hold(StubPlayer player, float seconds, BlockPos? aim = null)
        => Item.OnHeldInteractStep(seconds, Slot, player.Entity, At(aim ?? ChargePos), null);

    public BlockEntityCharge Place()
    {
        // A server places through the item. Other sides set the south-facing block directly.
        if (Game.Side == EnumAppSide.Server) Press(Owner, Wall);
        else Game.SetBlock(ChargeBlock.Id, ChargePos);
        // Sets the owner so a directly set charge can still be armed by Owner.
        Charge!.OwnerUid = Owner.PlayerUID;
        return Charge;
    }

    public BlockEntityCharge Arm()
    {
        var charge = Place();
        Press(Owner, ChargePos);
        // The 3000 ms tick with a three-second hold is enough to arm the charge.
        Game.Tick(3000);
        Hold(Owner, 3);
        return charge;
    }
}
