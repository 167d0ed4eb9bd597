/*
 * Tests the breaching-charge mod on a server-side stub world, covering class registration,
 * placement, owner-only arming, the fuse and detached charges. xUnit builds a new instance per
 * test, so each test gets its own TestWorld through the field below. The tests drive the charge
 * item's held-interaction methods and advance time with Game.Tick in milliseconds.
 */
using Vintagestory.API.Common;

namespace AegisBreaching.Tests;

public class ServerTests
{
    readonly TestWorld world = new();

    [Fact]
    public void LoadingRegistersClassesBuildsTypesAndAssignsHooksThatDisposeClears()
    {
        var game = world.Game;
        Assert.Equal(
            [typeof(ItemBreachingCharge), typeof(BlockCharge), typeof(BlockEntityCharge)],
            new[] { game.ItemClasses, game.BlockClasses, game.BlockEntityClasses }.Select(classes => classes["AegisBreachingCharge"]));
        // The six side variants must exist in exactly this order.
        Assert.Equal(["north", "east", "south", "west", "up", "down"], game.Blocks.OfType<BlockCharge>().Select(block => block.Variant["side"]));
        Assert.Same(world.Item, game.GetItem(world.ChargeBlock.ChargeItemCode));
        var system = game.GetModSystem<BreachingSystem>();
        // A local function, so the hooks are read again after Dispose rather than captured once.
        object?[] hooks() => [system.PlaceCharge, system.BeginArming, system.ArmCharge, system.TickCharge];
        Assert.All(hooks(), Assert.NotNull);
        system.Dispose();
        Assert.All(hooks(), Assert.Null);
    }

    [Fact]
    public void PlacingFixesAChargeToTheClickedFaceOnlyInAnAirCell()
    {
        world.Press(world.Owner, world.Wall);
        // The second press on the same wall must place nothing, so the stack of two drops only to
        // one.
        world.Press(world.Owner, world.Wall);
        var charge = world.Charge!;
        Assert.Equal(
            ("south", "owner", world.Game.GetBlock(world.Wall).Id, 1),
            (charge.Block.Variant["side"], charge.OwnerUid, charge.Target!.Id, world.Slot.Itemstack!.StackSize));
    }

    [Fact]
    public void OnlyTheOwnerArmsByHoldingOnTheChargeForArmingSeconds()
    {
        var charge = world.Place();
        world.Press(world.Other, world.ChargePos);
        // Another player's hold on the charge never arms it.
        Assert.False(world.Hold(world.Other, 1));

        world.Press(world.Owner, world.ChargePos);
        world.Game.Tick(1000);
        Assert.True(world.Hold(world.Owner, 1));
        // After the hold is stopped, a later four-second step must still return false.
        world.Item.OnHeldInteractStop(1, world.Slot, world.Owner.Entity, world.At(world.ChargePos), null);
        world.Game.Tick(3000);
        Assert.False(world.Hold(world.Owner, 4));

        world.Press(world.Owner, world.ChargePos);
        world.Game.Tick(3000);
        // Aiming at the wall instead of the charge fails and leaves no arming player recorded.
        Assert.False(world.Hold(world.Owner, 3, world.Wall));
        Assert.Equal((false, ""), (charge.Armed, charge.ArmingPlayerUid));

        world.Arm();
        Assert.True(charge.Armed);
        // Arming plays only the arm sound.
        Assert.Equal(world.ChargeBlock.ArmSound, world.Game.Sounds.Single());
    }

    [Fact]
    public void TheFuseRunsOutAndBreachesTheWallUnlessTheWallChanged()
    {
        var (game, rock) = (world.Game, world.Game.GetBlock(world.Wall));
        world.Arm();
        game.Tick(5100);
        // After 5100 ms the detonation sound is last and four particle bursts were spawned.
        Assert.Equal((world.ChargeBlock.DetonationSound, 4), (game.Sounds[^1], game.Particles.Count));
        Assert.Equal((0, 0), (game.GetBlock(world.ChargePos).Id, game.GetBlock(world.Wall).Id));

        game.SetBlock(rock.Id, world.Wall);
        world.Arm();
        var dirt = game.AddBlock(new Block { Code = new("game", "dirt") });
        // Swapping rock for dirt while armed means the charge goes but the wall stays.
        game.SetBlock(dirt.Id, world.Wall);
        game.Tick(6000);
        Assert.Equal((0, dirt), (game.GetBlock(world.ChargePos).Id, game.GetBlock(world.Wall)));
    }

    [Fact]
    public void ADetachedChargeFallsAndIsPickedUpInsteadOfArmed()
    {
        var charge = world.Place();
        world.Game.SetBlock(0, world.Wall);
        world.Game.Tick(2000);
        // With the wall removed, two seconds later the mesh has dropped 0.3 while the fall
        // velocity reads zero.
        Assert.Equal((true, -0.3f, 0), (charge.Detached, MathF.Round(charge.MeshOffset.Y, 4), charge.FallVelocity));

        world.Press(world.Owner, world.ChargePos);
        // Pressing a detached charge removes it and returns the item instead of arming.
        Assert.Equal((false, 0), (charge.Armed, world.Game.GetBlock(world.ChargePos).Id));
        Assert.Same(world.Item, world.Owner.Entity.Inventory.Single().Collectible);
    }
}
