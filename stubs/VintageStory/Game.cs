// Stand-in for the Vintage Story game itself: it loads a mod folder as the game does (modinfo.json, the mod's DLL, each
// ModSystem's Start, its blocktypes built through the registered classes), places one block of the mod with its block
// entity, and plays the player's typed commands. One object plays the client API, the world and the block accessor;
// it draws, sounds and spawns nothing, and tells what was asked instead.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    public class Game : ICoreClientAPI, IWorldAccessor, IBlockAccessor, ILogger
    {
        private static readonly JsonDocumentOptions jsonOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        private readonly Dictionary<string, Type> blockClasses = new Dictionary<string, Type>();
        private readonly Dictionary<string, Type> blockEntityClasses = new Dictionary<string, Type>();
        private readonly Dictionary<AssetLocation, CollectibleObject> collectibles = new Dictionary<AssetLocation, CollectibleObject>();
        private readonly StringBuilder output = new StringBuilder();
        private readonly Player player = new Player();
        private readonly List<ItemStack> ground = new List<ItemStack>();
        private readonly BlockPos pos = new BlockPos(0, 1, 0);
        private Block block;
        private BlockEntity blockEntity;
        private int particles;

        public List<CookingRecipe> CookingRecipes;

        /// <summary>
        /// Always Client, and the same object is also the world and the block accessor; in the
        /// game, server and client run apart, so code that checks the side only ever takes its
        /// client branch here.
        /// </summary>
        public EnumAppSide Side => EnumAppSide.Client;
        public IWorldAccessor World => this;
        public AssetManager Assets { get; }
        public ITesselatorAPI Tesselator { get; } = new Tesselator();
        public ILogger Logger => this;
        public IBlockAccessor BlockAccessor => this;

        public Game(string modFolder)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assets = new AssetManager(modFolder, AppContext.BaseDirectory);
            AddContent();

            JsonNode modInfo = ReadJson(Path.Combine(modFolder, "modinfo.json"));
            string modId = (string)modInfo["modid"];
            if ((string)modInfo["type"] == "code")
            {
                foreach (string dll in Directory.GetFiles(modFolder, "*.dll"))
                {
                    // Each ModSystem only gets Start, with this object; the game also asks
                    // ShouldLoad and calls StartClientSide or StartServerSide, which never run
                    // here.
                    foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
                    {
                        ((ModSystem)Activator.CreateInstance(type)).Start(this);
                    }
                }
            }
            foreach (string file in Directory.GetFiles(Path.Combine(modFolder, "assets", modId, "blocktypes"), "*.json"))
            {
                LoadBlockType(modId, ReadJson(file));
            }

            blockEntity = NewBlockEntity();
            blockEntity.Initialize(this);
            output.AppendLine($"placed {block.Code} at {pos} with {blockEntity.GetType().Name} ({(blockEntity as BlockEntityDisplay)?.Inventory.Count} slots)");
        }

        private static JsonNode ReadJson(string file) => JsonNode.Parse(File.ReadAllText(file), null, jsonOptions);

        private void Add(CollectibleObject collectible, string code)
        {
            collectible.Code = new AssetLocation(code);
            collectibles[collectible.Code] = collectible;
        }

        private static CookingRecipeIngredient Ingredient(string code, int portionSize)
        {
            return new CookingRecipeIngredient { Code = new AssetLocation(code), MinQuantity = 1, MaxQuantity = 6, PortionSize = portionSize };
        }

        // The game's own items, blocks and cooking recipes that the stove meets
        private void AddContent()
        {
            foreach (string code in new[] { "firewood", "firestarter", "waterportion", "vegetable-carrot", "redmeat-cooked", "beeswax", "flaxfibers" })
            {
                Add(new Item(), code);
            }
            Add(new Item
            {
                CombustibleProps = new CombustibleProperties
                {
                    SmeltingType = EnumSmeltType.Cook,
                    MeltingPoint = 150,
                    MeltingDuration = 30,
                    SmeltedStack = new JsonItemStack { ResolvedItemstack = new ItemStack(collectibles[new AssetLocation("redmeat-cooked")]) }
                }
            }, "redmeat-raw");
            var potSounds = new BlockSounds { Place = new AssetLocation("sounds/block/ceramicplace") };
            Add(new Block(), "torch-basic-lit-up");
            Add(new Block { Sounds = potSounds }, "claypot-blue-fired");
            Add(new BlockCookedContainer { Sounds = potSounds }, "claypot-blue-cooked");
            Add(new BlockLiquidContainer { CapacityItems = 100 }, "bowl-fired");
            Add(new BlockLiquidContainer { CapacityItems = 1000 }, "woodbucket");

            CookingRecipes = new List<CookingRecipe>
            {
                new CookingRecipe { Code = "vegetablestew", Ingredients = new[] { Ingredient("waterportion", 10), Ingredient("vegetable-carrot", 1) } },
                new CookingRecipe { Code = "candle", Ingredients = new[] { Ingredient("beeswax", 1), Ingredient("flaxfibers", 1) } }
            };
        }

        // The first blocktype with a block entity is the block that gets placed
        private void LoadBlockType(string domain, JsonNode blockType)
        {
            var loaded = (Block)Activator.CreateInstance(blockType["class"] == null ? typeof(Block) : blockClasses[(string)blockType["class"]]);
            loaded.Code = new AssetLocation(domain, (string)blockType["code"]);
            loaded.EntityClass = (string)blockType["entityClass"];
            loaded.Shape = new CompositeShape { Base = new AssetLocation((string)blockType["shape"]["base"]), rotateY = (float?)blockType["shape"]["rotateY"] ?? 0 };
            loaded.Attributes = new Vintagestory.API.Datastructures.JsonObject(blockType["attributes"]);
            collectibles[loaded.Code] = loaded;
            if (block == null && loaded.EntityClass != null)
            {
                block = loaded;
            }
        }

        private BlockEntity NewBlockEntity()
        {
            var created = (BlockEntity)Activator.CreateInstance(blockEntityClasses[block.EntityClass]);
            created.Pos = pos;
            created.Block = block;
            return created;
        }

        public string TakeOutput()
        {
            string text = output.ToString();
            output.Clear();
            return text;
        }

        // One typed command; returns what the game shows
        public string Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length == 0 ? "" : words[0])
            {
                case "hold":
                    Hold(words);
                    break;
                case "use":
                case "ctrl":
                    player.Entity.Controls.CtrlKey = words[0] == "ctrl";
                    // Only OnBlockInteractStart is called and its result printed; the game goes on
                    // to call the step and stop handlers while the button is held, which this stub
                    // never does.
                    output.AppendLine(line + ": " + block.OnBlockInteractStart(this, player, Select(int.Parse(words[1]))));
                    break;
                case "tick":
                    Tick(float.Parse(words[1]));
                    break;
                case "info":
                    Select(int.Parse(words[1]));
                    var info = new StringBuilder();
                    blockEntity.GetBlockInfo(player, info);
                    output.Append(info);
                    break;
                case "inv":
                    for (int i = 0; i < player.Slots.Length; i++)
                    {
                        if (!player.Slots[i].Empty) output.AppendLine($"slot {i}: {player.Slots[i].Itemstack}");
                    }
                    foreach (ItemStack stack in ground) output.AppendLine("ground: " + stack);
                    break;
                case "render":
                    Render();
                    break;
                case "reload":
                    var tree = new TreeAttribute();
                    blockEntity.ToTreeAttributes(tree);
                    blockEntity = NewBlockEntity();
                    blockEntity.FromTreeAttributes(tree, this);
                    blockEntity.Initialize(this);
                    output.AppendLine("reloaded");
                    break;
                default:
                    output.AppendLine("commands: hold CODE [SIZE] [LIQUID ITEMS], use BOX, ctrl BOX, tick SECONDS, info BOX, inv, render, reload");
                    break;
            }
            return TakeOutput();
        }

        private void Hold(string[] words)
        {
            ItemSlot hand = player.ActiveHotbarSlot;
            hand.Itemstack = words.Length < 2 ? null : new ItemStack(collectibles[new AssetLocation(words[1])], words.Length > 2 ? int.Parse(words[2]) : 1);
            if (words.Length > 4)
            {
                int items = int.Parse(words[4]);
                ((ILiquidSink)hand.Itemstack.Collectible).TryPutLiquid(hand.Itemstack, new ItemStack(collectibles[new AssetLocation(words[3])], items), items);
            }
            output.AppendLine("holding " + (hand.Itemstack?.ToString() ?? "nothing"));
        }

        // The player looks at a selection box of the placed block
        private BlockSelection Select(int box)
        {
            player.CurrentBlockSelection = new BlockSelection
            {
                Position = pos,
                SelectionBoxIndex = box
            };
            return player.CurrentBlockSelection;
        }

        // Game time passes in steps of the shortest listener interval
        private void Tick(float seconds)
        {
            particles = 0;
            int step = blockEntity.TickListeners.Min(listener => listener.Interval);
            for (int time = 0; time < seconds * 1000; time += step)
            {
                foreach (TickListener listener in blockEntity.TickListeners)
                {
                    listener.Elapsed += step;
                    if (listener.Elapsed < listener.Interval) continue;
                    listener.OnGameTick(listener.Elapsed / 1000f);
                    listener.Elapsed = 0;
                }
            }
            output.AppendLine($"particles: {particles}, heat strength: {(blockEntity as IHeatSource)?.GetHeatStrength(this, pos, pos)}");
        }

        // The block's own shape is drawn too unless its block entity replaces it
        private void Render()
        {
            var pool = new MeshPool();
            if (!blockEntity.OnTesselation(pool, Tesselator))
            {
                Shape shape = Assets.TryGet(new AssetLocation(block.Shape.Base.Domain, "shapes/" + block.Shape.Base.Path + ".json")).ToObject<Shape>();
                Tesselator.TesselateShape(block, shape, out MeshData blockMesh);
                pool.AddMeshData(blockMesh);
            }
            foreach (MeshData mesh in pool.Meshes)
            {
                output.Append($"mesh: {mesh.VerticesCount} vertices");
                if (mesh.VerticesCount > 0) output.Append($" from ({Bounds(mesh, Enumerable.Min)}) to ({Bounds(mesh, Enumerable.Max)})");
                output.AppendLine();
            }
        }

        private static string Bounds(MeshData mesh, Func<IEnumerable<float>, float> pick)
        {
            return string.Join(", ", Enumerable.Range(0, 3).Select(axis => pick(mesh.xyz.Where((value, i) => i % 3 == axis)).ToString("0.00")));
        }

        public void RegisterBlockClass(string blockClassName, Type blockType)
        {
            blockClasses[blockClassName] = blockType;
            output.AppendLine("registered block class " + blockClassName);
        }

        public void RegisterBlockEntityClass(string className, Type blockentityType)
        {
            blockEntityClasses[className] = blockentityType;
            output.AppendLine("registered block entity class " + className);
        }

        public Block GetBlock(AssetLocation blockCode) => collectibles.GetValueOrDefault(blockCode) as Block;

        /// <summary>
        /// Answers only for the one placed position and gives null elsewhere; the game's accessor
        /// finds a block entity at any loaded position.
        /// </summary>
        public BlockEntity GetBlockEntity(BlockPos position) => position.X == pos.X && position.Y == pos.Y && position.Z == pos.Z ? blockEntity : null;

        // Drawn anew at each render
        public void MarkBlockDirty(BlockPos pos)
        {
        }

        public void SpawnParticles(SimpleParticleProperties particleProperties) => particles++;

        public void SpawnItemEntity(ItemStack itemstack, Vec3d position) => ground.Add(itemstack);

        public void SpawnItemEntity(ItemStack itemstack, BlockPos pos) => ground.Add(itemstack);

        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer) => output.AppendLine("sound: " + location);

        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume) => output.AppendLine("sound: " + location);

        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume) => output.AppendLine("sound: " + location);

        public void Debug(string message) => output.AppendLine("debug: " + message);

        public void Error(string message) => output.AppendLine("error: " + message);
    }

    public class Player : IPlayer, IPlayerInventoryManager
    {
        /// <summary>
        /// Four slots stand in for the whole inventory; the game's player has a hotbar and a
        /// backpack.
        /// </summary>
        public readonly ItemSlot[] Slots = { new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot() };

        public Entity Entity { get; } = new Entity();
        public IPlayerInventoryManager InventoryManager => this;
        public BlockSelection CurrentBlockSelection { get; set; }
        /// <summary>
        /// Always the first slot; in the game it follows the player's selected hotbar slot.
        /// </summary>
        public ItemSlot ActiveHotbarSlot => Slots[0];

        // Onto a slot of the same collectible, else into an empty one; what does not fit stays in the stack
        public bool TryGiveItemstack(ItemStack itemstack)
        {
            ItemSlot sink = Slots.FirstOrDefault(slot => !slot.Empty && slot.Itemstack.Collectible == itemstack.Collectible) ?? Slots.FirstOrDefault(slot => slot.Empty);
            if (sink == null) return false;

            int moved = new ItemSlot { Itemstack = itemstack.Clone() }.TryPutInto(null, sink, itemstack.StackSize);
            itemstack.StackSize -= moved;
            return moved > 0;
        }
    }

    // A box for each shape element; an item is one whole block
    public class Tesselator : ITesselatorAPI
    {
        public void TesselateItem(CollectibleObject item, out MeshData modeldata)
        {
            modeldata = new MeshData(true);
            modeldata.AddBox(new double[] { 0, 0, 0 }, new double[] { 16, 16, 16 });
        }

        public void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata)
        {
            modeldata = new MeshData(true);
            foreach (ShapeElement element in shape.Elements)
            {
                modeldata.AddBox(element.From, element.To);
            }
        }
    }

    public class MeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new List<MeshData>();

        public void AddMeshData(MeshData data) => Meshes.Add(data);
    }

    public static class Program
    {
        // VintageStory MODFOLDER, then one command a line on standard input
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: VintageStory MODFOLDER");
                return;
            }
            var game = new Game(args[0]);
            Console.Write(game.TakeOutput());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Console.Write(game.Run(line));
                }
                catch (Exception e)
                {
                    Console.Write(game.TakeOutput());
                    Console.WriteLine("exception: " + e);
                }
            }
        }
    }
}
