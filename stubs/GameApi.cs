// Stand-in for the rest of the game's API: only what the mod calls; none of the game's code.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityAgent
    {
        public IWorldAccessor World = null!;
        public bool Alive = true;
        public List<ItemStack> Inventory = [];

        /// <summary>
        /// The stub always adds the stack and returns nothing; the game's TryGiveItemStack returns
        /// whether the stack could be given.
        /// </summary>
        public void TryGiveItemStack(ItemStack stack) => Inventory.Add(stack);
    }

    public class EntityPlayer : EntityAgent
    {
        public IPlayer Player = null!;
    }
}

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI;
}

namespace Vintagestory.API.Client
{
    public enum EnumMouseButton { Left, Right }

    public class WorldInteraction
    {
        public EnumMouseButton MouseButton;
        public string ActionLangCode = "";
    }

    public interface IProgressBar
    {
        float Progress { get; set; }
    }

    public class MeshData
    {
        public float[] Xyz = [];

        public void Translate(float x, float y, float z)
        {
            for (var i = 0; i < Xyz.Length; i += 3) (Xyz[i], Xyz[i + 1], Xyz[i + 2]) = (Xyz[i] + x, Xyz[i + 1] + y, Xyz[i + 2] + z);
        }
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data);
    }

    public interface ITesselatorAPI
    {
        void TesselateBlock(Block block, out MeshData modeldata);
    }
}

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        public static readonly Dictionary<string, string> Entries = [];
        public static string Get(string key, params object[] args) => Entries.TryGetValue(key, out var text) ? string.Format(text, args) : key;
    }
}

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        object? this[string key] { get; set; }
        bool ContainsKey(string key);
        void SetString(string key, string value) => this[key] = value;
        void SetItemstack(string key, ItemStack? value) => this[key] = value?.Clone();
        void SetFloat(string key, float value) => this[key] = value;
        void SetBool(string key, bool value) => this[key] = value;
        string GetString(string key, string defaultValue) => get(key, defaultValue);
        ItemStack? GetItemstack(string key) => get<ItemStack?>(key, null)?.Clone();
        float GetFloat(string key, float defaultValue = 0) => get(key, defaultValue);
        bool GetBool(string key, bool defaultValue = false) => get(key, defaultValue);
        private T get<T>(string key, T defaultValue) => ContainsKey(key) && this[key] is T found ? found : defaultValue;
    }

    public class TreeAttribute : Dictionary<string, object?>, ITreeAttribute;

    public class JsonObject(JToken? token)
    {
        public JsonObject this[string key] => new(token?[key]);
        public string AsString() => token?.ToObject<string>()!;
    }
}

namespace Vintagestory.API.Util
{
    public static class ObjectCacheUtil
    {
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> create)
            => (T)(api.ObjectCache.TryGetValue(key, out var value) ? value : api.ObjectCache[key] = create()!);
    }
}

namespace Vintagestory.GameContent
{
    public interface IRotatable
    {
        void OnTransformed(
            IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping,
            Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis);
    }

    public class ExplosionSmokeParticles : IParticlePropertiesProvider
    {
        public Vec3d basePos = new();
    }

    public static class ExplosionParticles
    {
        public static SimpleParticleProperties ExplosionFireParticles = new();
    }

    public class BlockEntityBomb : BlockEntity
    {
        public static SimpleParticleProperties smallSparks = new();
    }

    public class ModSystemProgressBar : ModSystem
    {
        public readonly List<IProgressBar> Bars = [];
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        public void RemoveProgressbar(IProgressBar bar) => Bars.Remove(bar);

        public IProgressBar AddProgressbar()
        {
            Bars.Add(new ProgressBar());
            return Bars[^1];
        }

        class ProgressBar : IProgressBar
        {
            public float Progress { get; set; }
        }
    }
}
