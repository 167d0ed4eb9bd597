// Stand-in for the game's API (Vintagestory.API.Common): only what the mod calls; none of the game's code.
using System.Text;
using StubHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server, Client }
public enum EnumHandHandling { NotHandled, PreventDefault }
public enum EnumItemUseCancelReason { ReleasedMouse }
public enum EnumBlastType { RockBlast }
public enum EnumParticleModel { Quad }

public interface ICoreAPI
{
    EnumAppSide Side { get; }
    IWorldAccessor World { get; }
    IModLoader ModLoader { get; }
    Dictionary<string, object> ObjectCache { get; }
    void RegisterItemClass(string className, Type itemType);
    void RegisterBlockClass(string className, Type blockType);
    void RegisterBlockEntityClass(string className, Type blockEntityType);
}

public interface IModLoader
{
    T GetModSystem<T>() where T : ModSystem;
}

public abstract class ModSystem
{
    public virtual bool ShouldLoad(EnumAppSide forSide) => true;
    public virtual void Start(ICoreAPI api) { }
    public virtual void StartServerSide(ICoreServerAPI api) { }
    public virtual void Dispose() { }
}

public interface IWorldAccessor
{
    EnumAppSide Side { get; }
    IBlockAccessor BlockAccessor { get; }
    long ElapsedMilliseconds { get; }
    Item GetItem(AssetLocation code);
    Block GetBlock(AssetLocation code);
    void SpawnParticles(IParticlePropertiesProvider particles);
    void PlaySoundAt(AssetLocation sound, BlockPos pos, double yOffset, IPlayer? dualCallByPlayer, bool randomizePitch);
}

public interface IBlockAccessor
{
    Block GetBlock(BlockPos pos);
    BlockEntity? GetBlockEntity(BlockPos pos);
    void SetBlock(int blockId, BlockPos pos);
    void BreakBlock(BlockPos pos, IPlayer? byPlayer);
}

public interface IPlayer
{
    string PlayerUID { get; }
    EntityPlayer Entity { get; }
}

public interface IParticlePropertiesProvider;

public class SimpleParticleProperties : IParticlePropertiesProvider
{
    public float MinQuantity, AddQuantity, LifeLength, MinSize, MaxSize;
    public Vec3d MinPos = new(), AddPos = new();
    public Vec3f MinVelocity = new(), AddVelocity = new();
    public int VertexFlags;
    public bool ShouldDieInLiquid;

    public SimpleParticleProperties() { }

    /// <summary>
    /// This stub keeps only the minimums and the quantity range. It ignores color, gravity effect,
    /// model, maxPos and maxVelocity, so AddPos and AddVelocity stay zero, while the game's
    /// constructor sets all of them.
    /// </summary>
    public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity,
        Vec3f maxVelocity, float lifeLength, float gravityEffect, float minSize, float maxSize, EnumParticleModel model)
        => (MinQuantity, AddQuantity, MinPos, MinVelocity, LifeLength, MinSize, MaxSize)
            = (minQuantity, maxQuantity - minQuantity, minPos, minVelocity, lifeLength, minSize, maxSize);

    public SimpleParticleProperties Clone(IWorldAccessor world)
    {
        var copy = (SimpleParticleProperties)MemberwiseClone();
        (copy.MinPos, copy.AddPos, copy.MinVelocity, copy.AddVelocity) = (MinPos.Clone(), AddPos.Clone(), MinVelocity.Clone(), AddVelocity.Clone());
        return copy;
    }
}

public record AssetLocation(string Domain, string Path)
{
    public static AssetLocation Create(string code, string domain) => code.Split(':') is [var d, var p] ? new(d, p) : new(domain, code);
    public override string ToString() => Domain + ":" + Path;
}

public class CollectibleObject
{
    protected ICoreAPI api = null!;
    public int Id;
    public AssetLocation Code = null!;
    public JsonObject Attributes = null!;
    public Dictionary<string, string> Variant = [];

    public virtual void OnLoaded(ICoreAPI api) => this.api = api;
    public virtual void OnStoreCollectibleMappings(
        IWorldAccessor world, ItemSlot inSlot, Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping) { }
    public virtual void OnLoadCollectibleMappings(
        IWorldAccessor worldForResolve, ItemSlot inSlot, Dictionary<int, AssetLocation> oldBlockIdMapping,
        Dictionary<int, AssetLocation> oldItemIdMapping, bool resolveImports) { }
}

public class Item : CollectibleObject
{
    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel,
        bool firstEvent, ref EnumHandHandling handling) { }
    public virtual bool OnHeldInteractStep(
        float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel) => false;
    public virtual void OnHeldInteractStop(
        float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel) { }
    public virtual bool OnHeldInteractCancel(
        float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel,
        EnumItemUseCancelReason cancelReason) => true;
}

public class Block : CollectibleObject
{
    public string? EntityClass;
    public Cuboidf[] SelectionBoxes = [new(0, 0, 0, 1, 1, 1)], CollisionBoxes = [new(0, 0, 0, 1, 1, 1)];

    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
    public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
    public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }
    public virtual bool OnBlockInteractCancel(
        float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;
    /// <summary>
    /// The stub subtracts dt alone, while the game's version weighs the held tool and its mining
    /// speed.
    /// </summary>
    public virtual float OnGettingBroken(
        IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        => remainingResistance - dt;

    public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        ((StubGame)world).SpawnedItems.AddRange(GetDrops(world, pos, byPlayer, dropQuantityMultiplier));
        world.BlockAccessor.SetBlock(0, pos);
    }

    public virtual void OnBlockExploded(
        IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, string? ignitedByPlayerUid)
        => world.BlockAccessor.SetBlock(0, pos);
    public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1f)
        => [new ItemStack(this)];
    public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new(this);
    public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => [];
    public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
    public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;
}

public class ItemStack(CollectibleObject collectible, int stackSize = 1)
{
    public CollectibleObject Collectible = collectible;
    public int Id = collectible.Id, StackSize = stackSize;
    public Block Block => (Block)Collectible;
    public ItemStack Clone() => (ItemStack)MemberwiseClone();

    /// <summary>
    /// The stub indexes its lists by Id and always returns true, throwing on an unknown id; the
    /// game returns false when it finds no such block or item.
    /// </summary>
    public bool ResolveBlockOrItem(IWorldAccessor world)
    {
        var game = (StubGame)world;
        Collectible = Collectible is Block ? game.Blocks[Id] : game.Items[Id - 1];
        return true;
    }

    public bool FixMapping(Dictionary<int, AssetLocation> oldBlockMapping, Dictionary<int, AssetLocation> oldItemMapping, IWorldAccessor world)
    {
        CollectibleObject? found = Collectible is Block
            ? oldBlockMapping.TryGetValue(Id, out var code) ? world.GetBlock(code) : null
            : oldItemMapping.TryGetValue(Id, out code) ? world.GetItem(code) : null;
        if (found != null) (Collectible, Id) = (found, found.Id);
        return found != null;
    }
}

public class ItemSlot
{
    public ItemStack? Itemstack;

    /// <summary>
    /// Returns nothing here, unlike the game's TakeOut, which returns the stack taken out.
    /// </summary>
    public void TakeOut(int quantity)
    {
        if (Itemstack != null && (Itemstack.StackSize -= quantity) <= 0) Itemstack = null;
    }

    public void MarkDirty() { }
}

public class DummySlot : ItemSlot
{
    public DummySlot(ItemStack stack) => Itemstack = stack;
}

public class BlockSelection
{
    public BlockPos Position = null!;
    public BlockFacing Face = null!;
}

public class EntitySelection;

public class BlockEntity
{
    public ICoreAPI Api = null!;
    public BlockPos Pos = null!;
    public Block Block = null!;

    public virtual void Initialize(ICoreAPI api) => Api = api;
    /// <summary>
    /// The game returns a listener id; the stub returns nothing.
    /// </summary>
    public void RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        => ((StubGame)Api).AddTickListener(this, onGameTick, millisecondInterval);
    /// <summary>
    /// The stub only records the cell in StubGame.Dirty and ignores redrawOnClient; in the game
    /// this sends the entity's data to clients and can trigger a redraw.
    /// </summary>
    public void MarkDirty(bool redrawOnClient = false) => ((StubGame)Api).Dirty.Add(Pos);
    public virtual void OnBlockRemoved() { }
    public virtual void OnBlockUnloaded() { }
    public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
    public virtual void ToTreeAttributes(ITreeAttribute tree) { }
    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
    public virtual void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping) { }
    public virtual void OnLoadCollectibleMappings(IWorldAccessor worldForResolve, Dictionary<int, AssetLocation> oldBlockIdMapping,
        Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports) { }
    public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
}
