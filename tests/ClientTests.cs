/*
 * Checks a placed charge on a client TestWorld. It covers the arming progress bar, which only the
 * owner can start and which every way of ending the hold must remove. It also covers the countdown
 * beeps and sparks of an armed fuse, and the help and status text for each charge state.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace AegisBreaching.Tests;

public class ClientTests
{
    readonly TestWorld world = new(EnumAppSide.Client);

    [Fact]
    public void ArmingShowsABarThatGoesWhenTheHoldEnds()
    {
        var (charge, block, game, aim) = (world.Place(), world.ChargeBlock, world.Game, world.At(world.ChargePos));
        var bars = game.GetModSystem<ModSystemProgressBar>().Bars;
        // The other player cannot begin arming; the owner can, and 1.5 s held shows the bar half
        // full.
        Assert.False(charge.BeginArming(world.Other));
        Assert.True(block.OnBlockInteractStart(game, world.Owner, aim));
        Assert.True(block.OnBlockInteractStep(1.5f, game, world.Owner, aim));
        Assert.Equal(0.5f, bars.Single().Progress);
        // A step by another player is refused; the owner's hold goes on at 3.4 s and ends at 3.5
        // s, which removes the bar.
        Assert.False(charge.StepArming(2, world.Other));
        Assert.True(block.OnBlockInteractStep(3.4f, game, world.Owner, aim));
        Assert.False(block.OnBlockInteractStep(3.5f, game, world.Owner, aim));
        Assert.Empty(bars);

        Action cancel = () => block.OnBlockInteractCancel(1, game, world.Owner, aim, EnumItemUseCancelReason.ReleasedMouse);
        // Each way a hold can end must remove the bar that BeginArming added: cancelling,
        // unloading, or air replacing the cell, which removes the entity.
        foreach (var end in new[] { cancel, charge.OnBlockUnloaded, () => game.SetBlock(0, world.ChargePos) })
        {
            charge.BeginArming(world.Owner);
            Assert.Single(bars);
            end();
            Assert.Empty(bars);
        }
    }

    [Fact]
    public void AnArmedChargeBeepsFasterAsItsFuseRunsDown()
    {
        var (charge, game) = (world.Place(), world.Game);
        // An unarmed charge stays silent, however much fuse it has left.
        charge.FuseRemaining = 5;
        game.Tick(1000);
        Assert.Empty(game.Sounds);

        charge.Armed = true;
        var beeps = new List<float>();
        // Each pass records the fuse, to one decimal, whenever the tick added a sound.
        for (var heard = 0; charge.FuseRemaining > 0; heard = game.Sounds.Count)
        {
            game.Tick(100);
            if (game.Sounds.Count > heard) beeps.Add(MathF.Round(charge.FuseRemaining, 1));
        }
        // 1 s apart above 3 s left, then 0.5 s and 0.2 s, each a tick late where the float delay stays just above 0.
        Assert.Equal([4.9f, 3.9f, 2.9f, 2.3f, 1.7f, 1.1f, 0.5f, 0.3f, 0.1f], beeps);
        Assert.All(game.Sounds, sound => Assert.Equal(world.ChargeBlock.CountdownSound, sound));
        Assert.Equal(beeps.Count, game.Particles.Count);
        // Each burst starts 0.06 below the effect position on z.
        Assert.Equal(charge.EffectPosition.Z - 0.06, ((SimpleParticleProperties)game.Particles[^1]).MinPos.Z, 4);
    }

    [Fact]
    public void HelpAndStatusFollowTheChargeState()
    {
        var charge = world.Place();
        string help() => world.ChargeBlock.GetPlacedBlockInteractionHelp(world.Game, world.At(world.ChargePos), world.Owner)
            .SingleOrDefault()?.ActionLangCode ?? "";
        string status()
        {
            var text = new StringBuilder();
            charge.GetBlockInfo(world.Owner, text);
            return text.ToString().Trim();
        }

        Assert.Equal(("aegisbreaching:blockhelp-arm", "Not armed"), (help(), status()));
        charge.Detached = true;
        Assert.Equal(("aegisbreaching:blockhelp-pickup", "Detached"), (help(), status()));
        (charge.Armed, charge.FuseRemaining) = (true, 2.5f);
        Assert.Equal(("", "Armed: 2.5 s left"), (help(), status()));
    }
}
