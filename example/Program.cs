/*
 * Runs the built mod on two in-memory sides. The server's item places a charge against a rock
 * wall, and both sides hold the interaction until the server's charge is armed. Ticks then run
 * until the server's charge is gone. Cells reach the client only through sync(), which reads the
 * server's Dirty set.
 */
using System.Text;
using AegisBreaching;
using StubHost;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

// Does the game's part: a server and a client run the built mod, and each changed cell goes from one to the other.
var (server, client) = (new StubGame(EnumAppSide.Server), new StubGame(EnumAppSide.Client));
var (wall, north) = (new BlockPos(0, 0, 0), BlockFacing.FromCode("north"));
var aim = new BlockSelection { Position = wall.AddCopy(north), Face = north };
var sides = new[] { server, client }.Select(game =>
{
    game.Load(typeof(BreachingSystem).Assembly, AppContext.BaseDirectory);
    game.AddBlock(new Block { Code = new("game", "rock") });
    return (game, item: (ItemBreachingCharge)game.Items[0], player: new StubPlayer("player-1", game));
}).ToArray();
var (slot, handling) = (new ItemSlot { Itemstack = new(sides[0].item) }, EnumHandHandling.NotHandled);
// AddBlock numbers ids in order and the rock was added last, so Count - 1 is its id; the client
// only gets the wall at the first sync.
server.SetBlock(server.Blocks.Count - 1, wall);
// For the north face, AddCopy gives (0, 0, -1), which is the cell where the placed charge is then
// read on both sides.
sides[0].item.OnHeldInteractStart(slot, sides[0].player.Entity, new() { Position = wall, Face = north }, null, true, ref handling);
sync();
var (charge, shown) = ((BlockEntityCharge)server.GetBlockEntity(aim.Position)!, (BlockEntityCharge)client.GetBlockEntity(aim.Position)!);
Console.WriteLine($"{charge.OwnerUid} placed {charge.Block.Code} at {aim.Position}, fixed to {charge.Target!.Block.Code}");

foreach (var (game, item, player) in sides) item.OnHeldInteractStart(slot, player.Entity, aim, null, true, ref handling);
var bars = client.GetModSystem<ModSystemProgressBar>().Bars;
// Ticking 500 ms before each step keeps held equal to the time held so far, and the loop ends only
// once the server's charge reports armed.
for (var held = 0.5f; !charge.Armed; held += 0.5f)
{
    foreach (var (game, item, player) in sides)
    {
        game.Tick(500);
        item.OnHeldInteractStep(held, slot, player.Entity, aim, null);
    }
    Console.WriteLine($"Held {held:0.0} s: bar at {bars.Single().Progress:0%}, armed: {charge.Armed}");
}
sync();
sides[1].item.OnHeldInteractStep(3.5f, slot, sides[1].player.Entity, aim, null);
var info = new StringBuilder();
shown.GetBlockInfo(sides[1].player, info);
Console.Write($"Synced: bars left {bars.Count}, status {info}");

// No sync runs inside this loop, so the client's beeps and fuse come from its own ticks.
while (server.GetBlockEntity(aim.Position) != null)
{
    var heard = client.Sounds.Count;
    server.Tick(100);
    client.Tick(100);
    if (client.Sounds.Count > heard) Console.WriteLine($"{client.Sounds[^1]}, {shown.FuseRemaining:0.0} s left");
}
sync();
Console.WriteLine($"{server.Sounds[^1]}, {server.Particles.Count} particle bursts; wall now {client.GetBlock(wall).Code}, charge cell {client.GetBlock(aim.Position).Code}");

// What the game's network does: each changed cell's block and block entity tree go to the client.
void sync()
{
    // The block goes first because SetBlock creates the client's block entity, which the server's
    // tree then fills; a removed server entity writes nothing into the tree.
    foreach (var cell in server.Dirty)
    {
        if (client.GetBlock(cell).Id != server.GetBlock(cell).Id) client.SetBlock(server.GetBlock(cell).Id, cell);
        ITreeAttribute tree = new TreeAttribute();
        server.GetBlockEntity(cell)?.ToTreeAttributes(tree);
        client.GetBlockEntity(cell)?.FromTreeAttributes(tree, client);
    }
    // Clearing the set means the next sync sends only cells changed since this one.
    server.Dirty.Clear();
}
