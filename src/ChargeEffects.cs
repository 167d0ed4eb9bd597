/*
 * Spawns the detonation visuals at one point: explosion smoke, a fire burst, a spray of sparks and
 * a cloud of grey debris quads.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace AegisBreaching;

public static class ChargeEffects
{
    public static void SpawnDetonation(IWorldAccessor world, Vec3d center)
    {
        world.SpawnParticles(new ExplosionSmokeParticles { basePos = center.Clone() });

        // The game's shared fire and spark templates are cloned before editing. Fire fills a
        // 0.3-block cube around the centre (50 to 80 particles), sparks number 100 to 140 and are
        // thrown outward and upward, and the debris cloud has 40 to 100 quads.
        var fire = ExplosionParticles.ExplosionFireParticles.Clone(world);
        fire.MinPos.Set(center).Add(-0.15, -0.15, -0.15);
        fire.AddPos.Set(0.3, 0.3, 0.3);
        fire.MinQuantity = 50;
        fire.AddQuantity = 30;
        world.SpawnParticles(fire);

        var sparks = BlockEntityBomb.smallSparks.Clone(world);
        sparks.MinPos.Set(center);
        sparks.MinQuantity = 100;
        sparks.AddQuantity = 40;
        sparks.MinVelocity.Set(-5, 1, -5);
        sparks.AddVelocity.Set(10, 7, 10);
        sparks.LifeLength = 0.6f;
        sparks.MinSize = 0.03f;
        sparks.MaxSize = 0.08f;
        world.SpawnParticles(sparks);

        world.SpawnParticles(new SimpleParticleProperties(
            40, 60, ColorUtil.ToRgba(255, 100, 95, 85), center, center,
            new Vec3f(-3, 1, -3), new Vec3f(3, 6, 3), 1.2f, 1,
            0.03f, 0.1f, EnumParticleModel.Quad));
    }
}
