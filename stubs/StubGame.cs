// Stand-in for the game that hosts the mod: one side's api, mod loader and world in memory; none of the game's code.
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace StubHost;

public class StubGame(EnumAppSide side) : ICoreServerAPI, IModLoader, IWorldAccessor, IBlockAccessor, ITesselatorAPI, ITerrainMeshPool
{
    public readonly Dictionary<string, Type> ItemClasses = [], BlockClasses = [], BlockEntityClasses = [];
    public readonly List<ModSystem> Systems = [];
    public readonly List<Item> Items = [];
    public readonly List<Block> Blocks = [new Block { Code = new("game", "air") }];
    public readonly List<IParticlePropertiesProvider> Particles = [];
    public readonly List<AssetLocation> Sounds = [];
    public readonly List<ItemStack> SpawnedItems = [];
    public readonly List<MeshData> Meshes = [];
    public readonly HashSet<BlockPos> Dirty = [];
    readonly Dictionary<BlockPos, int> cells = [];
    readonly Dictionary<BlockPos, BlockEntity> entities = [];
    readonly List<TickListener> listeners = [];

    public EnumAppSide Side { get; } = side;
    public IWorldAccessor World => this;
    public IModLoader ModLoader => this;
    public IBlockAccessor BlockAccessor => this;
    public Dictionary<string, object> ObjectCache { get; } = [];
    public long ElapsedMilliseconds { get; private set; }

    public void RegisterItemClass(string className, Type itemType) => ItemClasses[className] = itemType;
    public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockEntityType) => BlockEntityClasses[className] = blockEntityType;
    /// <summary>
    /// Throws when no such system is loaded, where the game returns null.
    /// </summary>
    public T GetModSystem<T>() where T : ModSystem => Systems.OfType<T>().First();

    public void Load(Assembly mod, string modFolder)
    {
        Systems.AddRange(mod.GetTypes().Append(typeof(ModSystemProgressBar))
            .Where(type => type.IsSubclassOf(typeof(ModSystem)) && !type.IsAbstract)
            .Select(type => (ModSystem)Activator.CreateInstance(type)!)
            .Where(system => system.ShouldLoad(Side)));
        foreach (var system in Systems) system.Start(this);
        foreach (var dir in Directory.GetDirectories(Path.Combine(modFolder, "assets"))) loadAssets(Path.GetFileName(dir), dir);
        foreach (var collectible in Items.Concat<CollectibleObject>(Blocks)) collectible.OnLoaded(this);
        if (Side == EnumAppSide.Server) foreach (var system in Systems) system.StartServerSide(this);
    }

    void loadAssets(string domain, string dir)
    {
        foreach (var type in read(dir, "itemtypes"))
        {
            var item = (Item)Activator.CreateInstance(ItemClasses[(string)type["class"]!])!;
            item.Code = new(domain, (string)type["code"]!);
            item.Id = Items.Count + 1;
            Items.Add(item);
        }
        foreach (var type in read(dir, "blocktypes"))
        {
            var group = type["variantgroups"]![0]!;
            foreach (var state in group["states"]!.Values<string>())
            {
                var block = (Block)Activator.CreateInstance(BlockClasses[(string)type["class"]!])!;
                block.Code = new(domain, type["code"] + "-" + state);
                block.Variant[(string)group["code"]!] = state!;
                block.Attributes = new(type["attributes"]);
                block.EntityClass = (string?)type["entityClass"];
                block.SelectionBoxes = block.CollisionBoxes = [type["collisionSelectionBoxByType"]!["*-" + state]!.ToObject<Cuboidf>()!];
                AddBlock(block);
            }
        }
        foreach (var (key, text) in JObject.Parse(File.ReadAllText(Path.Combine(dir, "lang", "en.json"))))
            Lang.Entries[domain + ":" + key] = (string)text!;
    }

    static IEnumerable<JObject> read(string dir, string folder)
        => Directory.GetFiles(Path.Combine(dir, folder)).Select(file => JObject.Parse(File.ReadAllText(file)));

    public Block AddBlock(Block block)
    {
        block.Id = Blocks.Count;
        Blocks.Add(block);
        return block;
    }

    public Item GetItem(AssetLocation code) => Items.Find(item => item.Code == code)!;
    public Block GetBlock(AssetLocation code) => Blocks.Find(block => block.Code == code)!;
    public Block GetBlock(BlockPos pos) => Blocks[cells.GetValueOrDefault(pos)];
    public BlockEntity? GetBlockEntity(BlockPos pos) => entities.GetValueOrDefault(pos);

    public void SetBlock(int blockId, BlockPos pos)
    {
        if (entities.Remove(pos, out var old))
        {
            listeners.RemoveAll(listener => listener.Owner == old);
            old.OnBlockRemoved();
        }
        cells[pos] = blockId;
        Dirty.Add(pos);
        if (Blocks[blockId].EntityClass is not { } entityClass) return;
        var entity = (BlockEntity)Activator.CreateInstance(BlockEntityClasses[entityClass])!;
        entity.Pos = pos;
        entity.Block = Blocks[blockId];
        entities[pos] = entity;
        entity.Initialize(this);
    }

    public void BreakBlock(BlockPos pos, IPlayer? byPlayer) => GetBlock(pos).OnBlockBroken(this, pos, byPlayer!);
    public void SpawnParticles(IParticlePropertiesProvider particles) => Particles.Add(particles);
    public void PlaySoundAt(AssetLocation sound, BlockPos pos, double yOffset, IPlayer? dualCallByPlayer, bool randomizePitch)
        => Sounds.Add(sound);
    /// <summary>
    /// Every block gets the same two points, (0,0,0) and (1,1,1), where the game builds the block's
    /// shape.
    /// </summary>
    public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = new() { Xyz = [0, 0, 0, 1, 1, 1] };
    public void AddMeshData(MeshData data) => Meshes.Add(data);

    public void AddTickListener(BlockEntity owner, Action<float> onTick, int interval)
        => listeners.Add(new(owner, onTick, interval) { Next = ElapsedMilliseconds + interval });

    /// <summary>
    /// Listeners fire in order of due time and always get their interval as dt, where the game
    /// passes the time actually elapsed since the last call.
    /// </summary>
    public void Tick(int milliseconds)
    {
        var end = ElapsedMilliseconds + milliseconds;
        while (listeners.Where(listener => listener.Next <= end).MinBy(listener => listener.Next) is { } due)
        {
            ElapsedMilliseconds = due.Next;
            due.Next += due.Interval;
            due.OnTick(due.Interval / 1000f);
        }
        ElapsedMilliseconds = end;
    }

    record TickListener(BlockEntity Owner, Action<float> OnTick, int Interval)
    {
        public long Next;
    }
}

public class StubPlayer : IPlayer
{
    public StubPlayer(string uid, IWorldAccessor world)
    {
        PlayerUID = uid;
        Entity = new EntityPlayer { World = world, Player = this };
    }

    public string PlayerUID { get; }
    public EntityPlayer Entity { get; }
}
