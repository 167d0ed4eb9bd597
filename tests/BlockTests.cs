/*
 * Checks the charge block and its block entity on a server-side TestWorld. xUnit builds a fresh
 * instance for each test, so every test starts from a new world. The tests cover mining and
 * explosions against the armed state, boxes and mesh against offset and detachment, and saved
 * fields through tree round trips and schematic remapping.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace AegisBreaching.Tests;

public class BlockTests
{
    readonly TestWorld world = new();

    [Fact]
    public void AnArmedChargeHoldsAndAnUnarmedOneBreaksIntoItsItem()
    {
        var (charge, block, game, pos) = (world.Place(), world.ChargeBlock, world.Game, world.ChargePos);
        // Starting from resistance 1 with dt 0.5, a result of exactly 1 means the charge resists
        // mining, and anything lower means it is being mined.
        float mine() => block.OnGettingBroken(world.Owner, world.At(pos), world.Slot, 1, 0.5f, 0);
        charge.Armed = true;
        Assert.Equal(1, mine());
        // While armed, neither breaking nor an explosion removes it: the same entity stays and
        // nothing drops.
        game.BreakBlock(pos, world.Owner);
        block.OnBlockExploded(game, pos, world.Wall, EnumBlastType.RockBlast, null);
        Assert.Same(charge, world.Charge);
        Assert.Empty(block.GetDrops(game, pos, world.Owner));
        Assert.Empty(game.SpawnedItems);

        charge.Armed = false;
        Assert.True(mine() < 1);
        // Once unarmed, breaking removes the entity and drops the charge's item rather than its
        // block, and picking also gives the item.
        game.BreakBlock(pos, world.Owner);
        Assert.Null(world.Charge);
        Assert.Same(world.Item, game.SpawnedItems.Single().Collectible);
        Assert.Same(world.Item, block.OnPickBlock(game, pos).Collectible);
    }

    [Fact]
    public void BoxesMeshAndClaimsFollowTheOffsetAndWhetherTheChargeIsAttached()
    {
        var (charge, block, game, pos) = (world.Place(), world.ChargeBlock, world.Game, world.ChargePos);
        Assert.Equal(0.92f, block.GetSelectionBoxes(game, pos)[0].Z1, 4);
        Assert.Equal(0.98f, block.GetCollisionBoxes(game, pos)[0].Z1, 4);
        // While attached, the break interaction passes to the wall; once detached, it stays on the
        // charge's own cell.
        Assert.Equal(world.Wall, block.GetBreakInteractionPosition(game, pos));

        charge.Detached = true;
        charge.MeshOffset.Set(0, -0.65f, 0);
        var selection = block.GetSelectionBoxes(game, pos)[0];
        Assert.Equal((0.98f, 0.08f), (selection.Z1, selection.Y2));
        Assert.Equal(0.05f, block.GetCollisionBoxes(game, pos)[0].Y2, 4);
        Assert.Equal(pos, block.GetBreakInteractionPosition(game, pos));
        Assert.True(charge.OnTesselation(game, game));
        // The stub tesselator's points (0,0,0) and (1,1,1), moved by the mesh offset (0,-0.65,0),
        // give this list; rounding absorbs float error.
        Assert.Equal([0, -0.65f, 0, 1, 0.35f, 1], game.Meshes.Single().Xyz.Select(value => MathF.Round(value, 4)));
    }

    [Fact]
    public void SavedFieldsRoundTripAndOnlyTheClientTakesArmingSeconds()
    {
        var charge = world.Place();
        (charge.OwnerUid, charge.Armed, charge.Detached, charge.FuseRemaining, charge.FallVelocity) = ("saver", true, true, 2, 1);
        charge.MeshOffset.Set(0.1f, -0.2f, 0.3f);
        ITreeAttribute tree = new TreeAttribute();
        charge.ToTreeAttributes(tree);
        // armingSeconds is added after saving: the client world takes the 7, and the server world
        // keeps its default.
        tree.SetFloat("armingSeconds", 7);

        var client = new TestWorld(EnumAppSide.Client);
        var synced = client.Place();
        synced.FromTreeAttributes(tree, client.Game);
        Assert.Equal(
            ("saver", true, true, 2f, 1f, 7f, 0.1f, -0.2f, 0.3f),
            (synced.OwnerUid, synced.Armed, synced.Detached, synced.FuseRemaining, synced.FallVelocity, synced.ArmingSeconds,
                synced.MeshOffset.X, synced.MeshOffset.Y, synced.MeshOffset.Z));
        Assert.Same(client.Game.GetBlock(client.Wall), synced.Target!.Collectible);
        charge.FromTreeAttributes(tree, world.Game);
        Assert.Equal(BreachingSystem.DefaultArmingSeconds, charge.ArmingSeconds);
    }

    [Fact]
    public void SchematicsRemapTheTargetDisarmAndTurnTheOffset()
    {
        var charge = world.Place();
        charge.Armed = true;
        var rock = world.Game.GetBlock(world.Wall);
        Dictionary<int, AssetLocation> blocks = [], items = [];
        charge.OnStoreCollectibleMappings(blocks, items);
        Assert.Equal(rock.Code, blocks[rock.Id]);

        // With the target id scrambled to 99, a mapping of 99 to the rock resolves it back; the
        // load also disarms the charge and clears its owner.
        charge.Target!.Id = 99;
        charge.OnLoadCollectibleMappings(world.Game, new() { [99] = rock.Code }, items, 0, false);
        Assert.Equal((rock.Id, false, ""), (charge.Target!.Id, charge.Armed, charge.OwnerUid));
        // The world has no block for this code, so GetBlock returns null and the target is
        // dropped.
        charge.OnLoadCollectibleMappings(world.Game, new() { [rock.Id] = new("game", "gone") }, items, 0, false);
        Assert.Null(charge.Target);

        ITreeAttribute tree = new TreeAttribute { ["offsetX"] = -0.2f, ["offsetZ"] = 0.1f };
        // A 90° turn with an X flip takes the offset (-0.2, 0.1) to (-0.1, 0.2).
        charge.OnTransformed(world.Game, tree, 90, blocks, items, EnumAxis.X);
        Assert.Equal((-0.1f, 0.2f), (MathF.Round(tree.GetFloat("offsetX"), 4), MathF.Round(tree.GetFloat("offsetZ"), 4)));
    }
}
