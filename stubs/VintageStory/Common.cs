// Stand-in for Vintage Story's API (Vintagestory.API.Common): the game's side of a mod, its block entities, world and players,
// written from how the stove calls them. Sounds and particles are records of what was asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide
    {
        Server,
        Client
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        AssetManager Assets { get; }
        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
    }

    public interface IWorldAccessor
    {
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        Block GetBlock(AssetLocation blockCode);
        void SpawnParticles(SimpleParticleProperties particleProperties);
        void SpawnItemEntity(ItemStack itemstack, Vec3d position);
        void SpawnItemEntity(ItemStack itemstack, BlockPos pos);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume);
    }

    public interface IBlockAccessor
    {
        BlockEntity GetBlockEntity(BlockPos position);
        void MarkBlockDirty(BlockPos pos);
    }

    public interface ILogger
    {
        void Debug(string message);
        void Error(string message);
    }

    public interface IPlayer
    {
        Entity Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        BlockSelection CurrentBlockSelection { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        bool TryGiveItemstack(ItemStack itemstack);
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public int SelectionBoxIndex;
    }

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api)
        {
        }
    }

    public class TickListener
    {
        public Action<float> OnGameTick;
        public int Interval;
        public int Elapsed;
    }

    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public readonly List<TickListener> TickListeners = new List<TickListener>();

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
        }

        /// <summary>
        /// Only records the listener for the host's tick command to run, and returns nothing; in
        /// the game it registers with the event loop and returns a listener id that unregistering
        /// needs.
        /// </summary>
        public void RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            TickListeners.Add(new TickListener { OnGameTick = onGameTick, Interval = millisecondInterval });
        }

        // The stand-in saves and draws on demand: there is nothing to sync
        public void MarkDirty(bool redrawOnClient = false)
        {
        }

        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
        }

        /// <summary>
        /// Writes nothing in this stub; the game's BlockEntity stores its position and its block's
        /// code here, so in this stub a saved tree holds only what a subclass's override adds.
        /// </summary>
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
        }

        /// <summary>
        /// Reads nothing here, while the game's version restores Pos from the tree; in this stub
        /// the host sets Pos and Block itself before loading.
        /// </summary>
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
        }

        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
    }

    public enum EnumParticleModel
    {
        Cube
    }

    public class SimpleParticleProperties
    {
        public float MinQuantity, AddQuantity, LifeLength, GravityEffect, MinSize, MaxSize, WindAffectednes;
        public int Color;
        public Vec3d MinPos, AddPos;
        public Vec3f MinVelocity, AddVelocity;
        public EnumParticleModel ParticleModel;
        public EvolvingNatFloat SizeEvolve;

        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity,
            float lifeLength, float gravityEffect, float minSize, float maxSize, EnumParticleModel model)
        {
            MinQuantity = minQuantity;
            AddQuantity = maxQuantity - minQuantity;
            Color = color;
            MinPos = minPos;
            AddPos = new Vec3d(maxPos.X - minPos.X, maxPos.Y - minPos.Y, maxPos.Z - minPos.Z);
            MinVelocity = minVelocity;
            AddVelocity = new Vec3f(maxVelocity.X - minVelocity.X, maxVelocity.Y - minVelocity.Y, maxVelocity.Z - minVelocity.Z);
            LifeLength = lifeLength;
            GravityEffect = gravityEffect;
            MinSize = minSize;
            MaxSize = maxSize;
            ParticleModel = model;
        }
    }

    // A shape file: boxes in sixteenths of a block
    public class Shape
    {
        public ShapeElement[] Elements { get; set; }
    }

    public class ShapeElement
    {
        public double[] From { get; set; }
        public double[] To { get; set; }
    }

    // Reads domain:path from the assets/ folders of the mod and of the game
    public class AssetManager
    {
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        private readonly string[] folders;

        public AssetManager(params string[] folders)
        {
            this.folders = folders;
        }

        public Asset TryGet(AssetLocation location)
        {
            foreach (string folder in folders)
            {
                string file = Path.Combine(folder, "assets", location.Domain, location.Path);
                if (File.Exists(file)) return new Asset(File.ReadAllText(file));
            }
            return null;
        }
    }

    public class Asset
    {
        private readonly string text;

        public Asset(string text)
        {
            this.text = text;
        }

        public T ToObject<T>() => JsonSerializer.Deserialize<T>(text, AssetManager.JsonOptions);
    }
}
