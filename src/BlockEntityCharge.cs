/*
 * Holds one charge's state: owner, target stack, fuse time, armed and detached flags, fall
 * velocity and a visual MeshOffset, saved and synced through tree attributes. On the server,
 * arming start, arm completion and ticking go through BreachingSystem hooks; on the client, the
 * entity runs its own progress bar and a fuse countdown that beeps and pulses faster near the end.
 * Arming is a per-player session: BeginArming records the player, StepArming advances or completes
 * it, and CancelArming, block removal or unload clears it. The mesh, selection boxes and particle
 * position all add MeshOffset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace AegisBreaching;

public class BlockEntityCharge : BlockEntity, IRotatable
{
    /// <summary>
    /// The client keeps the hold running until ArmingSeconds plus this grace, e.g. 3.5 s at the
    /// default 3, leaving room for the server's own elapsed-time check to finish arming.
    /// </summary>
    const float armingSyncGrace = 0.5f;

    public string OwnerUid = "";
    public ItemStack? Target;
    public float FuseRemaining;
    public bool Armed;
    /// <summary>
    /// The server replaces this with BreachingSystem.ArmingSeconds in Initialize; the client reads
    /// the synced value in FromTreeAttributes.
    /// </summary>
    public float ArmingSeconds = BreachingSystem.DefaultArmingSeconds;
    public string ArmingPlayerUid = "";
    /// <summary>
    /// The server's StepArming compares World.ElapsedMilliseconds against this value; clearArming
    /// resets it to 0.
    /// </summary>
    public long ArmingStartedMs;
    IProgressBar? armingProgress;
    public bool Detached;
    public float FallVelocity;
    public Vec3f MeshOffset = new();

    /// <summary>
    /// One short-lived glowing red particle, reused for every beep with only its position changed.
    /// </summary>
    readonly SimpleParticleProperties statusPulse = new(
        1, 0, ColorUtil.ToRgba(255, 255, 35, 20), new Vec3d(), new Vec3d(),
        new Vec3f(), new Vec3f(), 0.12f, 0, 0.025f, 0.025f, EnumParticleModel.Quad)
    {
        VertexFlags = 255,
        ShouldDieInLiquid = false
    };

    /// <summary>
    /// World position of the first selection box's centre plus MeshOffset; e.g. block (10,5,10),
    /// centre (0.5,0.1,0.5) and offset (0,-0.2,0) give (10.5,4.9,10.5).
    /// </summary>
    public Vec3d EffectPosition => Pos.ToVec3d()
        .Add(Block.SelectionBoxes[0].Center)
        .Add(MeshOffset.X, MeshOffset.Y, MeshOffset.Z);

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        if (api.Side == EnumAppSide.Server)
        {
            var system = api.ModLoader.GetModSystem<BreachingSystem>();
            ArmingSeconds = system.ArmingSeconds;
            // The lambda reads system.TickCharge on every 100 ms tick, so a hook assigned after
            // initialization is still used; the client runs tickFuse instead.
            RegisterGameTickListener(dt => system.TickCharge?.Invoke(this, dt), 100);
        }
        else RegisterGameTickListener(tickFuse, 100);
    }

    /// <summary>
    /// The server path returns false when no BeginArming hook is assigned. On the client only the
    /// owner can start arming an attached, unarmed charge, and any earlier session of that player
    /// is cleared before a new progress bar is added.
    /// </summary>
    public bool BeginArming(IPlayer player)
    {
        if (Api.Side == EnumAppSide.Server)
            return Api.ModLoader.GetModSystem<BreachingSystem>().BeginArming?.Invoke(this, player) == true;
        if (Armed || Detached || OwnerUid != player.PlayerUID) return false;
        CancelArming(player);
        ArmingPlayerUid = player.PlayerUID;
        armingProgress = Api.ModLoader.GetModSystem<ModSystemProgressBar>().AddProgressbar();
        return true;
    }

    /// <summary>
    /// Other players' steps are ignored, and the session is aborted if the charge became armed or
    /// detached, the player died, or another entity now occupies this position. The client fills
    /// the bar with secondsUsed / ArmingSeconds clamped to 0..1; the server keeps going until
    /// ArmingSeconds * 1000 ms have passed since ArmingStartedMs (3000 ms at the default), then
    /// calls the ArmCharge hook.
    /// </summary>
    public bool StepArming(float secondsUsed, IPlayer player)
    {
        if (ArmingPlayerUid != player.PlayerUID) return false;
        if (Armed || Detached || !player.Entity.Alive || Api.World.BlockAccessor.GetBlockEntity(Pos) != this)
        {
            CancelArming(player);
            return false;
        }

        if (Api.Side == EnumAppSide.Client)
        {
            if (armingProgress != null)
                armingProgress.Progress = Math.Clamp(secondsUsed / ArmingSeconds, 0, 1);
            if (secondsUsed < ArmingSeconds + armingSyncGrace) return true;
        }
        else if (Api.World.ElapsedMilliseconds - ArmingStartedMs < ArmingSeconds * 1000)
            return true;
        else
            Api.ModLoader.GetModSystem<BreachingSystem>().ArmCharge?.Invoke(this, player);
        // Reached by the server after arming and by the client after the grace period; the session
        // ends and false stops the hold.
        CancelArming(player);
        return false;
    }

    public void CancelArming(IPlayer player)
    {
        if (ArmingPlayerUid != player.PlayerUID) return;
        clearArming();
    }

    /// <summary>
    /// Resets the session fields and removes the progress bar only if one exists, so it can be
    /// called when no session is running.
    /// </summary>
    void clearArming()
    {
        ArmingPlayerUid = "";
        ArmingStartedMs = 0;
        if (armingProgress == null) return;
        Api.ModLoader.GetModSystem<ModSystemProgressBar>().RemoveProgressbar(armingProgress);
        armingProgress = null;
    }

    public override void OnBlockRemoved()
    {
        // Clearing first keeps a progress bar from staying on screen after the block is gone.
        clearArming();
        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        clearArming();
        base.OnBlockUnloaded();
    }

    /// <summary>
    /// Client-only countdown between server syncs, never below zero, with no beeps once it reaches
    /// zero. The beep interval is 1 s, 0.5 s at 3 s or less and 0.2 s in the last second; e.g. at
    /// 2.4 s remaining the next beep comes 0.5 s later. Resetting beepDelay while unarmed makes the
    /// first beep sound on the first armed tick.
    /// </summary>
    void tickFuse(float dt)
    {
        if (!Armed)
        {
            beepDelay = 0;
            return;
        }
        FuseRemaining = Math.Max(0, FuseRemaining - dt);
        if (FuseRemaining <= 0) return;
        beepDelay -= dt;
        if (beepDelay > 0) return;
        beepDelay = FuseRemaining <= 1 ? 0.2f : FuseRemaining <= 3 ? 0.5f : 1;
        Api.World.PlaySoundAt(((BlockCharge)Block).CountdownSound, Pos, 0, null, false);
        // The pulse is nudged 0.06 away from the attached face; e.g. side "north" moves it 0.06
        // toward +Z.
        statusPulse.MinPos.Set(EffectPosition)
            .Add(BlockFacing.FromCode(Block.Variant["side"]).Opposite.Normalf.Clone().Mul(0.06f));
        Api.World.SpawnParticles(statusPulse);
    }

    /// <summary>
    /// Seconds until the next beep; client-side only and never saved.
    /// </summary>
    float beepDelay;

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        // Armed charges show the remaining fuse, clamped at zero; otherwise the detached or idle
        // status is shown.
        dsc.AppendLine(Armed
            ? Lang.Get("aegisbreaching:status-armed", Math.Max(0, FuseRemaining))
            : Lang.Get(Detached ? "aegisbreaching:status-detached" : "aegisbreaching:status-idle"));
    }

    /// <summary>
    /// Only persistent state is written; the arming player, start time and progress bar are not, so
    /// arming sessions are not saved or synced.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("ownerUid", OwnerUid);
        tree.SetItemstack("target", Target);
        tree.SetFloat("fuseRemaining", FuseRemaining);
        tree.SetBool("armed", Armed);
        tree.SetFloat("armingSeconds", ArmingSeconds);
        tree.SetBool("detached", Detached);
        tree.SetFloat("fallVelocity", FallVelocity);
        tree.SetFloat("offsetX", MeshOffset.X);
        tree.SetFloat("offsetY", MeshOffset.Y);
        tree.SetFloat("offsetZ", MeshOffset.Z);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        OwnerUid = tree.GetString("ownerUid", "");
        Target = tree.GetItemstack("target");
        Target?.ResolveBlockOrItem(worldAccessForResolve);
        FuseRemaining = tree.GetFloat("fuseRemaining");
        Armed = tree.GetBool("armed");
        // Only the client takes armingSeconds from the tree; the server keeps the value set in
        // Initialize. Missing keys load as "", 0 or false.
        if (worldAccessForResolve.Side == EnumAppSide.Client)
            ArmingSeconds = tree.GetFloat("armingSeconds", ArmingSeconds);
        Detached = tree.GetBool("detached");
        FallVelocity = tree.GetFloat("fallVelocity");
        MeshOffset.Set(tree.GetFloat("offsetX"), tree.GetFloat("offsetY"), tree.GetFloat("offsetZ"));
    }

    public override void OnStoreCollectibleMappings(
        Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
    {
        base.OnStoreCollectibleMappings(blockIdMapping, itemIdMapping);
        if (Target == null) return;
        // Target's id is recorded under its block code before the collectible adds its own
        // mappings.
        blockIdMapping[Target.Id] = Target.Block.Code;
        Target.Collectible.OnStoreCollectibleMappings(Api.World, new DummySlot(Target), blockIdMapping, itemIdMapping);
    }

    public override void OnLoadCollectibleMappings(
        IWorldAccessor worldForResolve, Dictionary<int, AssetLocation> oldBlockIdMapping,
        Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports)
    {
        base.OnLoadCollectibleMappings(worldForResolve, oldBlockIdMapping, oldItemIdMapping, schematicSeed, resolveImports);
        // A target that cannot be remapped is dropped, and a charge loaded this way always ends up
        // unarmed and without an owner.
        if (Target?.FixMapping(oldBlockIdMapping, oldItemIdMapping, worldForResolve) == false) Target = null;
        Target?.Collectible.OnLoadCollectibleMappings(
            worldForResolve, new DummySlot(Target), oldBlockIdMapping, oldItemIdMapping, resolveImports);
        Armed = false;
        OwnerUid = "";
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        // Returning true replaces the default mesh with the block's mesh moved by MeshOffset.
        tessThreadTesselator.TesselateBlock(Block, out MeshData mesh);
        mesh.Translate(MeshOffset.X, MeshOffset.Y, MeshOffset.Z);
        mesher.AddMeshData(mesh);
        return true;
    }

    public void OnTransformed(
        IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation,
        Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping,
        EnumAxis? flipAxis)
    {
        // The saved offset is mirrored on the flip axis and then rotated by -degreeRotation before
        // being written back, e.g. flipping X turns (0.2,0,0) into (-0.2,0,0).
        var offset = new Vec3f(tree.GetFloat("offsetX"), tree.GetFloat("offsetY"), tree.GetFloat("offsetZ"));
        if (flipAxis == EnumAxis.X) offset.X = -offset.X;
        if (flipAxis == EnumAxis.Y) offset.Y = -offset.Y;
        if (flipAxis == EnumAxis.Z) offset.Z = -offset.Z;
        offset = offset.RotatedCopy(-degreeRotation);
        tree.SetFloat("offsetX", offset.X);
        tree.SetFloat("offsetY", offset.Y);
        tree.SetFloat("offsetZ", offset.Z);
    }
}
