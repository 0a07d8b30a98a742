/*
 * Runs a four-burner stove with a firewood fire box and a door, and cooks what sits on its
 * burners. A 100 ms tick burns down fuel and moves the stove temperature toward 700 while lit or
 * 20 otherwise. The same tick moves each slot's item temperature toward the stove's and advances
 * Cook-type smelting. For a fired clay pot it instead matches the pot's ingredient list against
 * cooking recipes and swaps in the cooked pot. OnInteract routes clicks by selection box index (0
 * is the fire box, 1–4 the burners, 5 the door), and the state is saved and synced through the
 * tree attribute methods and drawn on the client by OnTesselation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace daldania
{
    /// <summary>
    /// Block entity for the stove; as an IHeatSource it reports a fixed heat strength to any
    /// receiver that asks while the fire is burning.
    /// </summary>
    public class BlockEntityStove : BlockEntityDisplay, IHeatSource
    {
        /// <summary>
        /// Four burner slots; selection box n (1–4) maps to slot n-1 throughout the interaction and
        /// info code.
        /// </summary>
        private InventoryGeneric inventory;
        /// <summary>
        /// Gates fuelling and lighting through box 0 and picks which door mesh is drawn.
        /// </summary>
        private bool isDoorOpen = false;
        private MeshData doorOpenMesh;
        private MeshData doorClosedMesh;
        private MeshData fireMeshEmpty;
        private MeshData fireMeshWithLogs;
        private MeshData fireMeshLit;
        /// <summary>
        /// Set once the door and fire meshes are built, so EnsureMeshesGenerated does the work a
        /// single time even though OnTesselation calls it on every redraw.
        /// </summary>
        private bool meshesGenerated = false;

        /// <summary>
        /// Seconds of fire left; each log is worth 24 seconds, and reaching zero in OnBurnTick puts
        /// the fire out.
        /// </summary>
        private float fuelBurnTime;
        /// <summary>
        /// Burn time captured when the fire is lit, saved and restored with the block.
        /// </summary>
        private float maxFuelBurnTime;
        private bool isBurning = false;
        /// <summary>
        /// Divisor in changeTemperature: the larger the gap to the target, the faster the change,
        /// scaled by this value.
        /// </summary>
        private const float heatAccelerationFactor = 28f; // used to calculate how fast temperature changes

        // Firewood
        private int firewoodCount = 0;
        /// <summary>
        /// Cap on logs loaded before lighting; while burning it also caps added fuel at this many
        /// logs' worth of seconds.
        /// </summary>
        private const int maxFirewood = 10;


        /// <summary>
        /// Particle templates built in Initialize and re-positioned before each spawn in
        /// OnBurnTick.
        /// </summary>
        SimpleParticleProperties fireParticles;
        SimpleParticleProperties smokeParticles;

        /// <summary>
        /// Creates the four-slot displayed inventory; Initialize later gives it an id built from
        /// the block position.
        /// </summary>
        public BlockEntityStove()
        {
            inventory = new InventoryDisplayed(this, 4, "stove-0");
        }

        public bool IsDoorOpen()
        {
            return isDoorOpen;
        }

        public override string InventoryClassName { get { return "stove"; } }

        public override InventoryBase Inventory => inventory;

        #region Cooking progress and item meshes
        /// <summary>
        /// Seconds each slot has spent at cooking temperature; reset when the item finishes, when a
        /// blacklisted recipe matches, or when the item is handed to a player.
        /// </summary>
        private float[] cookingProgress = new float[4];
        /// <summary>
        /// Client-side item meshes per slot, filled by UpdateItemMeshes and added in OnTesselation
        /// only when the matching hasItemMesh flag is set.
        /// </summary>
        private MeshData[] itemMeshes = new MeshData[4]; // Stores item meshes
        private bool[] hasItemMesh = new bool[4]; // Tracks if an item is being rendered
        #endregion

        #region Temperature
        /// <summary>
        /// Moved a step per burn tick toward 700 while burning or toward 20 while not, and used as
        /// the target for each item's own temperature.
        /// </summary>
        private float stoveTemperature = 20f; // start at room temp
        private float maxTemperature = 700f;
        #endregion

        #region Complex recipes
        /// <summary>
        /// A fired clay pot must accumulate this many seconds while at or above mealcooktemp (150)
        /// before its recipe is produced.
        /// </summary>
        private int mealcooktime = 15;
        private int mealcooktemp = 150;

        /// <summary>
        /// Ingredient stacks placed into the pot on each burner, one list per slot; TryPut keeps
        /// each list at four entries or fewer, and the lists are saved under recipe_item_{slot}_{n}
        /// keys.
        /// </summary>
        private List<ItemStack>[] slotIngredients = new List<ItemStack>[]
        {
            new List<ItemStack>(),
            new List<ItemStack>(),
            new List<ItemStack>(),
            new List<ItemStack>()
        };

        /// <summary>
        /// Recipe codes, compared in lower case, that a pot must never cook; a match keeps that
        /// slot's progress at zero.
        /// </summary>
        private static readonly HashSet<string> blacklistedRecipeCodes = new HashSet<string>
        {
            "potash",
            "candle",
            "glueportion-pitch-hot",
            "leather-sturdy-plain"
        };
        #endregion

        /// <summary>
        /// Calls the base first so Api and Pos are available, then renames the inventory by
        /// position so each stove's inventory id is distinct.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize("stove-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);

            // The burn tick drives fuel, temperature, particles and cooking; the half-second tick
            // only marks the entity dirty so clients see changing values.
            RegisterGameTickListener(OnBurnTick, 100);
            RegisterGameTickListener(On500msTick, 500);

            // Builds the meshes right away; on the server GenMesh hands back empty meshes, so this
            // costs nothing there.
            EnsureMeshesGenerated();

            // Fire particle template: one to three cube particles per spawn that rise slightly;
            // the positions set here are overwritten each tick before spawning.
            fireParticles = new SimpleParticleProperties(
                1f, 3f,
                ColorUtil.ToRgba(200, 255, 180, 80),
                new Vec3d(0.1, 0.2, 0.1),
                new Vec3d(0.7, 1.0, 0.7),
                new Vec3f(-0.05f, 0.05f, -0.05f),
                new Vec3f(0.05f, 0.16f, 0.05f),
                1f, 1f, 1f, 1f,
                EnumParticleModel.Cube)
            {
                LifeLength = 0.9f,
                MinSize = 0.2f,
                MaxSize = 0.5f,
                MinPos = new Vec3d(Pos.X + 0.5, Pos.Y + 0.2, Pos.Z + 0.5),
                AddPos = new Vec3d(0.05, 0.02, 0.05),
                GravityEffect = -0.002f,
                WindAffectednes = 0f,
                SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, 0.3f)
            };

            // Smoke particle template, set up like the fire one but with a lower start height and
            // a little more horizontal drift.
            smokeParticles = new SimpleParticleProperties(
                1f, 2f,
                ColorUtil.ToRgba(100, 80, 80, 80),
                new Vec3d(0.1, 0.15, 0.1),
                new Vec3d(0.7, 1.0, 0.7),
                new Vec3f(-0.1f, 0.05f, -0.1f),
                new Vec3f(0.1f, 0.18f, 0.1f),
                1f, 1f, 1f, 1f,
                EnumParticleModel.Cube)
            {
                LifeLength = 0.9f,
                MinSize = 0.2f,
                MaxSize = 0.5f,
                MinPos = new Vec3d(Pos.X + 0.5, Pos.Y + 0.15, Pos.Z + 0.5),
                AddPos = new Vec3d(0.05, 0.02, 0.05),
                GravityEffect = -0.004f,
                WindAffectednes = 0f,
                SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, 0.3f)
            };
        }

        /// <summary>
        /// Marks dirty without a client redraw flag, pushing temperature and progress values to
        /// clients twice a second for the block info text.
        /// </summary>
        private void On500msTick(float dt)
        {
            MarkDirty();
        }

        /// <summary>
        /// Order matters here: fuel is spent first, so the tick in which it runs out already cools
        /// the stove instead of heating it; item temperatures then follow the stove temperature
        /// just updated.
        /// </summary>
        private void OnBurnTick(float dt)
        {
            if (fuelBurnTime > 0)
            {
                fuelBurnTime -= dt;

                // When fuel runs out, all loaded logs count as consumed, so the fire box falls
                // back to its empty mesh after the redraw sync.
                if (fuelBurnTime <= 0)
                {
                    fuelBurnTime = 0;
                    isBurning = false;
                    firewoodCount = 0;
                    MarkDirty(true); // Sync fire removal to client
                }
            }

            // Particles are re-anchored to the block centre on every spawn so they stay over this
            // stove.
            if (isBurning)
            {
                fireParticles.MinPos.Set(Pos.X + 0.5, Pos.Y + 0.2, Pos.Z + 0.5); // Fixed position
                fireParticles.AddPos.Set(0.125, 0.25, 0.125); // Spread particles slightly
                Api.World.SpawnParticles(fireParticles);
                smokeParticles.MinPos.Set(Pos.X + 0.5, Pos.Y + 0.15, Pos.Z + 0.5); // Slightly lower than fire
                smokeParticles.AddPos.Set(0.125, 0.15, 0.125);
                Api.World.SpawnParticles(smokeParticles);

                // A 100 ms tick from 20 moves the stove to about 22.5 (see changeTemperature); the
                // step shrinks as it nears 700.
                stoveTemperature = changeTemperature(stoveTemperature, 700f, dt);
            }
            else
            {
                stoveTemperature = changeTemperature(stoveTemperature, 20f, dt);
            }

            // Each burner is processed on its own; empty slots are skipped before any property
            // lookups.
            for (int i = 0; i < 4; i++)
            {
                var slot = inventory[i];
                var stack = slot.Itemstack;

                if (stack == null) continue;

                var combProps = stack.Collectible?.CombustibleProps;
                // Items without combustible props get "none", so they skip the Cook branch below.
                string smeltingType = stack.Collectible?.CombustibleProps?.SmeltingType.ToString() ?? "none";

                if (stack != null)
                {
                    // Fired clay pots heat toward the stove temperature and cook from the
                    // ingredient list stored for that slot, not from their own contents.
                    if (stack.Collectible?.Code?.Path != null && stack.Collectible.Code.Path.StartsWith("claypot-") && stack.Collectible.Code.Path.EndsWith("-fired"))
                    {
                        float itemTemperature = stack.Collectible.GetTemperature(Api.World, stack);
                        float newTemperature = changeTemperature(itemTemperature, stoveTemperature, dt);
                        stack.Collectible.SetTemperature(Api.World, stack, newTemperature);

                        var inputs = slotIngredients[i].ToArray();
                        // The first recipe whose Matches accepts the current ingredient array is
                        // used; with no match the pot only heats.
                        var recipe = Api.GetCookingRecipes().FirstOrDefault(r => r.Matches(inputs));
                        // A blacklisted match skips everything else for this slot this tick,
                        // including the Cook branch.
                        if (recipe != null && blacklistedRecipeCodes.Contains(recipe.Code.ToLowerInvariant()))
                        {
                            cookingProgress[i] = 0;
                            continue; // skip cooking for this slot
                        }

                        // The check uses the pot temperature from before this tick's change, so
                        // the pot must already be at 150 or more at the start of a tick to gain
                        // progress.
                        if (recipe != null && itemTemperature >= mealcooktemp)
                        {
                            cookingProgress[i] += dt;

                            // With 0.1 s ticks, 15 seconds is about 150 qualifying ticks.
                            if (cookingProgress[i] >= mealcooktime)
                            {
                                int outputSize = recipe.GetQuantityServings(inputs);

                                // The cooked pot is looked up in the same domain by swapping the
                                // suffix, so a path of the form claypot-X-fired becomes
                                // claypot-X-cooked.
                                string cookedPath = stack.Collectible.Code.Path.Replace("-fired", "-cooked");
                                var cookedStack = new ItemStack(Api.World.GetBlock(new AssetLocation(stack.Collectible.Code.Domain, cookedPath)));

                                // Only a BlockCookedContainer can take the recipe contents;
                                // otherwise the slot keeps the fired pot, though the ingredients
                                // and progress below are still cleared.
                                var cooked = cookedStack.Collectible as BlockCookedContainer;
                                if (cooked != null)
                                {
                                    cooked.SetContents(recipe.Code, cookedStack, slotIngredients[i].ToArray(), outputSize);
                                    slot.Itemstack = cookedStack;
                                }

                                slotIngredients[i].Clear();
                                cookingProgress[i] = 0;
                            }
                        }
                    }
                }

                // Simple cookables: the item heats toward the stove, gains progress while at or
                // above its MeltingPoint, and is swapped for its SmeltedStack when the progress
                // reaches MeltingDuration.
                if (smeltingType == "Cook")
                {
                    float itemTemperature = stack.Collectible.GetTemperature(Api.World, stack);
                    float newTemperature = changeTemperature(itemTemperature, stoveTemperature, dt);
                    stack.Collectible.SetTemperature(Api.World, stack, newTemperature);

                    // Unlike the pot branch, this compares the temperature just computed for this
                    // tick.
                    if (newTemperature >= combProps.MeltingPoint)
                    {
                        cookingProgress[i] += dt;

                        if (cookingProgress[i] >= combProps.MeltingDuration)
                        {
                            ItemStack cookedStack = combProps.SmeltedStack.ResolvedItemstack.Clone();
                            // The output keeps the input count, e.g. a stack of 4 becomes 4 of the
                            // smelted item; progress then restarts from zero.
                            cookedStack.StackSize = stack.StackSize;

                            slot.Itemstack = cookedStack;
                            cookingProgress[i] = 0;
                            slot.MarkDirty();
                            MarkDirty(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a constant 10 whenever the fire is burning, whatever the two positions; an unlit
        /// stove gives no heat.
        /// </summary>
        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
        {
            if (!isBurning) return 0f;

            return 10f;
        }

        /// <summary>
        /// Moves fromTemp toward toTemp by dt*(1 + diff/28), snapping to the target once the gap is
        /// smaller than one step. Example: dt 0.1, 20 toward 700 gives diff 680 and step
        /// 0.1*(1+680/28) ≈ 2.53, so 22.53; the snap happens once diff falls below about 0.1.
        /// </summary>
        private float changeTemperature(float fromTemp, float toTemp, float dt)
        {
            float diff = Math.Abs(fromTemp - toTemp);

            float changeSpeed = dt + dt * (diff / heatAccelerationFactor);

            if (diff < changeSpeed)
            {
                return toTemp;
            }
            else
            {
                // The step magnitude is always positive; its sign is flipped when cooling so the
                // value moves down toward the target.
                if (fromTemp > toTemp) changeSpeed *= -1;
                return fromTemp + changeSpeed;
            }
        }

        /// <summary>
        /// Plays the door sound at the clicked position, flips the door and forces a re-tesselation
        /// so the other door mesh is drawn.
        /// </summary>
        public void ToggleDoor(IPlayer byPlayer, BlockSelection blockSel)
        {
            var pos = blockSel.Position;

            Api.World.PlaySoundAt(new AssetLocation("sounds/block/cokeovendoor-close"), pos, 0.0, byPlayer, true, 32, 1f);
            
            isDoorOpen = !isDoorOpen;
            MarkDirty(true);
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        /// <summary>
        /// Routes a click by selection box: ctrl on box 5 toggles the door, box 0 with the door
        /// open lights or fuels the fire, and the remaining cases go to taking or placing on
        /// burners.
        /// </summary>
        public bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
        {
            bool ctrl = byPlayer.Entity.Controls.CtrlKey;
            int index = blockSel.SelectionBoxIndex;
            if (ctrl && index == 5)
            {
                ToggleDoor(byPlayer, blockSel);
                MarkDirty(true);
                return true;
            }

            var playerSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (playerSlot.Itemstack != null)
            {
                Api.World.Logger.Debug("[Stove] player slot == " + playerSlot.Itemstack.Collectible.Code.Path);
            }
            // Box 0 only reacts while the door is open; with the door closed it falls to the else
            // branch, where TryPut rejects index 0.
            if (index == 0 && isDoorOpen)
            {
                if (playerSlot?.Itemstack == null) return false;
                // A lit torch or firestarter lights the fire only if logs are loaded and it is not
                // already burning; otherwise the click goes on to the firewood check and then
                // returns false.
                if (playerSlot.Itemstack.Collectible.Code.Path == "torch-basic-lit-up" || playerSlot.Itemstack.Collectible.Code.Path == "firestarter")
                {
                    if (firewoodCount > 0 && !isBurning)
                    {
                        LightFire();
                        return true;
                    }
                }
                // Any item whose path contains "firewood" counts as fuel.
                if (playerSlot.Itemstack.Collectible.Code.Path.Contains("firewood"))
                {
                    return TryPutFuel(playerSlot);
                }
            }
            else
            {
                // An empty hand on a burner box takes the burner's item back.
                if (index != 0 && index != 5)
                {
                    if (playerSlot.Empty)
                    {
                        if (TryTake(byPlayer, blockSel)) { return true; }
                        return false;
                    }
                }

                // An empty fired bowl on a burner box draws liquid ingredients out of a pot
                // instead of being placed.
                if (index != 0 && index != 5)
                {
                    if (playerSlot.Itemstack.Collectible.Code.Path == "bowl-fired") // If the item in the player's hand is a bowl
                    {
                        if (playerSlot.Itemstack.Attributes?["contents"] == null) // Check if the bowl has contents (liquid)
                        {
                            if (TryTakeLiquid(playerSlot, byPlayer, blockSel))
                            {
                                return true;
                            }
                            return false;
                        }
                    }
                }
                // Any other held item is offered to the burner, with a build sound on success.
                if (TryPut(playerSlot, blockSel, byPlayer))
                {
                    Api.World.PlaySoundAt(new AssetLocation("sounds/player/build"), byPlayer.Entity, byPlayer);
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Converts the loaded logs into burn time at 24 seconds each, e.g. 10 logs give 240
        /// seconds; firewoodCount is kept until the fuel runs out so the lit mesh logic still sees
        /// logs.
        /// </summary>
        private void LightFire()
        {
            if (isBurning) return;

            isBurning = true;
            fuelBurnTime = firewoodCount * 24f;
            maxFuelBurnTime = fuelBurnTime;
            maxTemperature = 700f;

            MarkDirty(true);
            Api.World.PlaySoundAt(new AssetLocation("sounds/torch-ignite"), Pos.X, Pos.Y, Pos.Z, null, true, 32f, 1f);
        }

        /// <summary>
        /// Builds the hover text by selection box: fuel state for box 0, a hint for the door, and
        /// item, temperature and progress details for burners 1–4.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb)
        {
            base.GetBlockInfo(forPlayer, sb);
            sb.AppendLine();
            
            if (forPlayer?.CurrentBlockSelection == null) return;
            int index = forPlayer.CurrentBlockSelection.SelectionBoxIndex;

            if (index == 0)
            {
                sb.AppendLine("Burn time remaining:" + fuelBurnTime.ToString());
                sb.AppendLine(isBurning.ToString());
                return;
            }

            if (index == 5)
            {
                sb.AppendLine("open me: control right click");
                return;
            }

            // Box 5 was handled above, so any index that gets here from 1 to 4 maps to slot
            // index-1.
            if (index > inventory.Count) return;
            if (!inventory[index-1].Empty)
            {
                sb.AppendLine(inventory[index-1].Itemstack.GetName());
                sb.AppendLine(inventory[index - 1].Itemstack.Collectible.GetTemperature(Api.World, inventory[index-1].Itemstack).ToString());
                var combProps = inventory[index - 1].Itemstack.Collectible?.CombustibleProps;
                if (combProps != null)
                {
                    // Shown for any item with combustible props, measured against its
                    // MeltingDuration.
                    sb.AppendLine($"Cooked: {cookingProgress[index - 1]:0.0}s / {combProps.MeltingDuration}s");
                }
                sb.AppendLine("stove temp:" + stoveTemperature.ToString());
                string potentialpot = inventory[index-1].Itemstack.Collectible.Code.Path;
                // Pots also list the progress against the fixed meal time and every stored
                // ingredient stack.
                if (potentialpot != null && potentialpot.StartsWith("claypot-") && potentialpot.EndsWith("-fired"))
                {
                    sb.AppendLine("complex recipe info below");
                    sb.AppendLine($"Cooked: {cookingProgress[index - 1]:0.0}s / {mealcooktime}s");
                    foreach (ItemStack item in slotIngredients[index - 1])
                    {
                        sb.AppendLine(item.ToString());
                    }
                }
            }
            else
            {
                sb.AppendLine("empty burner");
                sb.AppendLine("stove temp:" + stoveTemperature.ToString());
            }
        }

        /// <summary>
        /// Restores the inventory from its subtree, then per-slot progress and ingredient lists,
        /// then fire and door state, and finally triggers a client redraw.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);

            if (tree.HasAttribute("inventory"))
            {
                Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
            }

            for (int i = 0; i < 4; i++)
            {
                cookingProgress[i] = tree.GetFloat($"cookingProgress{i}", 0f);

                slotIngredients[i].Clear();
                int j = 0;
                // Ingredient keys are read in order from 0 until the first missing one, so the
                // saved indices must be contiguous, as ToTreeAttributes writes them.
                while (true)
                {
                    string key = $"recipe_item_{i}_{j}";
                    if (!tree.HasAttribute(key)) break;

                    ItemStack stack = tree.GetItemstack(key);
                    if (stack != null)
                    {
                        // Loaded stacks hold only codes until resolved against the world, and the
                        // recipe matching and display need the collectible.
                        stack.ResolveBlockOrItem(worldForResolving);
                        slotIngredients[i].Add(stack);
                    }

                    j++;
                }
            }
            // Keys that are missing read as the getter defaults, which for the temperature is 0,
            // not room temperature.
            stoveTemperature = tree.GetFloat("stoveTemperature");
            fuelBurnTime = tree.GetFloat("fuelBurnTime");
            maxFuelBurnTime = tree.GetFloat("maxFuelBurnTime");
            isDoorOpen = tree.GetBool("isDoorOpen");
            firewoodCount = tree.GetInt("firewoodCount");
            isBurning = tree.GetBool("isBurning");
            tree.SetFloat("maxTemperature", maxTemperature);
            // Re-tesselates on the client so door, fire and item meshes match the values just
            // read.
            RedrawAfterReceivingTreeAttributes(worldForResolving);
        }

        /// <summary>
        /// Writes per-slot progress and ingredient stacks with contiguous indices, the inventory as
        /// an "inventory" subtree, and the fire and door state read back by FromTreeAttributes.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            
            for (int i = 0; i < 4; i++)
            {
                tree.SetFloat($"cookingProgress{i}", cookingProgress[i]);

                int j = 0;
                foreach (ItemStack stack in slotIngredients[i])
                {
                    tree.SetItemstack($"recipe_item_{i}_{j}", stack);
                    j++;
                }
            }
            ITreeAttribute invTree = new TreeAttribute();
            Inventory.ToTreeAttributes(invTree);
            tree["inventory"] = invTree;
            tree.SetFloat("stoveTemperature", stoveTemperature);
            tree.SetFloat("fuelBurnTime", fuelBurnTime);
            tree.SetFloat("maxFuelBurnTime", maxFuelBurnTime);
            tree.SetBool("isDoorOpen", isDoorOpen);
            tree.SetInt("firewoodCount", firewoodCount);
            tree.SetBool("isBurning", isBurning);
            maxTemperature = tree.GetFloat("maxTemperature");
        }

        /// <summary>
        /// Before lighting, each log raises firewoodCount up to 10. While fuel remains, a log adds
        /// 24 seconds only if no more than 216 (nine logs' worth) remain, e.g. 200 becomes 224 and
        /// 220 is refused.
        /// </summary>
        private bool TryPutFuel(ItemSlot playerSlot)
        {
            if (fuelBurnTime == 0)
            {
                if (firewoodCount >= maxFirewood) return false;
                playerSlot.TakeOut(1); // Remove 1 from player's hand
                firewoodCount++;
                return true;
            }
            else
            {
                if (fuelBurnTime > ((maxFirewood-1) * 24f)) return false;
                fuelBurnTime = fuelBurnTime + 24;
                playerSlot.TakeOut(1); // Remove 1 from player's hand
                MarkDirty(true);
            }
            return true;
        }
        /// <summary>
        /// Places the held item on burner 1–4: an empty burner takes one item, and a burner holding
        /// a fired clay pot takes it as a recipe ingredient; anything else is refused.
        /// </summary>
        private bool TryPut(ItemSlot slot, BlockSelection blockSel, IPlayer player)
        {
            if (slot?.Itemstack == null) return false;
            int index = blockSel.SelectionBoxIndex;
            if (index < 1 || index >= 5) return false;

            ItemSlot burnerSlot = Inventory[index - 1];
            bool isLiquid = false;
            ItemStack liquidStack = null;
            ILiquidSource source = null;

            // Place item in empty burner
            if (burnerSlot.Empty)
            {
                // Moves at most one item from the player's slot into the burner.
                int quantity = slot.TryPutInto(Api.World, inventory[index - 1], 1);

                if (quantity > 0)
                {
                    MarkDirty();
                }

                return quantity > 0;
            }

            var stack = burnerSlot.Itemstack;
            if (stack?.Collectible?.Code?.Path != null && burnerSlot.Itemstack.Collectible.Code.Path.StartsWith("claypot-") && burnerSlot.Itemstack.Collectible.Code.Path.EndsWith("-fired"))
            {
                // The pot accepts anything some cooking recipe uses, or any stack with a
                // "contents" attribute so liquid containers can pour in.
                if (!IsValidCookingIngredient(slot.Itemstack) && slot.Itemstack.Attributes?["contents"] == null) // Still allow storing liquids
                {
                    return false;
                }

                // Handle liquid ingredients
                if (slot.Itemstack.Attributes?["contents"] != null)
                {
                    // For a liquid container the ingredient is the liquid it holds, not the
                    // container itself.
                    source = slot.Itemstack.Collectible as ILiquidSource;
                    if (source != null)
                    {
                        liquidStack = source.GetContent(slot.Itemstack);
                        isLiquid = true;
                        if (liquidStack != null)
                        {
                            slot.MarkDirty();
                            MarkDirty();
                        }
                    }
                }
                // Holding ctrl skips matching, so all counts stay zero and the ingredient goes
                // into a new entry when fewer than four exist.
                bool ctrl = player.Entity.Controls.CtrlKey; // control put in more
                bool stackUpdated = false;

                // Build a map: index -> stack count (or 0 if stack doesn't match)
                List<int> stackCounts = new List<int>
                {
                    0,0,0,0 // slotIngredients is always 4
                };

                int idx = 0;
                // Each list position records the size of an entry whose code matches the held item
                // or the held liquid; non-matching entries stay 0.
                foreach (var ingredient in slotIngredients[index - 1])
                {
                    if (ctrl)
                    {
                        break;
                    }
                    if (ingredient != null && ingredient.Collectible.Code.Equals(slot.Itemstack.Collectible.Code))
                    {
                        stackCounts[idx] = ingredient.StackSize;
                    }
                    else if (isLiquid && liquidStack != null && ingredient != null && ingredient.Collectible.Code.Equals(liquidStack.Collectible.Code))
                    {
                        stackCounts[idx] = ingredient.StackSize;
                    }
                    idx++;
                }

                // Find the lowest nonzero count that isn't full
                int bestIndex = -1;
                int lowestCount = int.MaxValue;

                for (int i = 0; i < stackCounts.Count; i++)
                {
                    int count = stackCounts[i];

                    if (count == 0)
                    {
                        continue; // empty slot
                    }

                    if ((!isLiquid && count >= 6)) // one less than the visible limit, leaving room for an item added later
                    {
                        continue; // full stack 
                    }
                    if (isLiquid && count >= 600)
                    {
                        continue; // full stack 
                    }

                    if (count < lowestCount)
                    {
                        lowestCount = count;
                        bestIndex = i;
                    }
                }

                if (bestIndex >= 0)
                {
                    // Items grow the chosen entry by one and take one from the hand; liquids grow
                    // it by 10 and ask the container to give up 10.
                    if (!isLiquid)
                    {
                        slotIngredients[index - 1][bestIndex].StackSize++;
                        slot.TakeOut(1);
                    } else if (isLiquid)
                    {
                        slotIngredients[index - 1][bestIndex].StackSize += 10;
                        source.TryTakeContent(slot.Itemstack, 10);      
                    }

                    stackUpdated = true;
                }

                // If no stacks were updated, add a new one (max 4 total)
                if (!stackUpdated)
                {
                    // At four entries a new ingredient is refused.
                    if (slotIngredients[index - 1].Count >= 4)
                    {
                        return false; // Too many unique ingredient stacks
                    }
                    
                    if (!isLiquid)
                    {
                        var newStack = slot.TakeOut(1);
                        slotIngredients[index - 1].Add(newStack);
                    } else
                    {
                        // The new liquid entry is the stack the source returns for taking 10.
                        liquidStack = source.TryTakeContent(slot.Itemstack, 10);
                        slotIngredients[index - 1].Add(liquidStack);
                    }
                }
                slot.MarkDirty();
                return true;
            }
    
            return false;
        }
        /// <summary>
        /// True when any registered cooking recipe has an ingredient entry for this stack; scans
        /// all recipes on each call.
        /// </summary>
        private bool IsValidCookingIngredient(ItemStack stack)
        {
            if (stack == null) return false;

            foreach (CookingRecipe recipe in Api.GetCookingRecipes())
            {
                if (recipe.GetIngrendientFor(stack) != null)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Gives the burner's item back to the player. For a fired clay pot, the stored ingredient
        /// stacks are first dropped as item entities one block above the stove's base and the list
        /// is cleared.
        /// </summary>
        private bool TryTake(IPlayer byPlayer, BlockSelection blockSel)
        {
            int index = blockSel.SelectionBoxIndex;
            if (index < 0 || index >= 5) return false;

            ItemSlot burnerSlot = Inventory[index - 1];
            if (!burnerSlot.Empty)
            {
                if (burnerSlot.Itemstack?.Collectible?.Code?.Path != null && inventory[index-1].Itemstack.Collectible.Code.Path.StartsWith("claypot-") && inventory[index-1].Itemstack.Collectible.Code.Path.EndsWith("-fired"))
                {
                    foreach (ItemStack containedItemStack in slotIngredients[index - 1])
                    {
                        if (containedItemStack != null)
                        {
                            Vec3d spawnPos = Pos.ToVec3d().Add(0.5, 1.0, 0.5);
                            Api.World.SpawnItemEntity(containedItemStack, spawnPos);
                        }
                    }
                    slotIngredients[index - 1].Clear();
                    MarkDirty();
                }
                // Progress is reset only when the player accepts the item; whatever remains in
                // taken is dropped at the block.
                ItemStack taken = inventory[index - 1].TakeOut(1);

                if (byPlayer.InventoryManager.TryGiveItemstack(taken))
                {
                    AssetLocation sound = taken.Block?.Sounds?.Place;
                    Api.World.PlaySoundAt((sound != null ? sound : new AssetLocation("sounds/player/build")), byPlayer.Entity, byPlayer);
                    cookingProgress[index - 1] = 0;
                }

                if (taken.StackSize > 0)
                {
                    Api.World.SpawnItemEntity(taken, Pos);
                }

                updateMesh(index - 1);
                MarkDirty();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pours pot ingredients into a held liquid sink. Only entries whose size is a multiple of
        /// 10, the step that liquid entries grow by, are offered; any amount filled is subtracted,
        /// and emptied entries are removed.
        /// </summary>
        private bool TryTakeLiquid(ItemSlot slot, IPlayer player, BlockSelection blockSel)
        {
            if (slot?.Itemstack == null) return false;

            int index = blockSel.SelectionBoxIndex;
            if (index < 0 || index >= 5) return false;

            ItemSlot burnerSlot = Inventory[index - 1];
            ItemStack stackInBurner = burnerSlot.Itemstack;

            if (stackInBurner?.Collectible?.Code?.Path != null && inventory[index - 1].Itemstack.Collectible.Code.Path.StartsWith("claypot-") && inventory[index - 1].Itemstack.Collectible.Code.Path.EndsWith("-fired"))
            {
                // Collect emptied ingredient stacks for removal
                List<ItemStack> itemsToRemove = new List<ItemStack>();

                foreach (ItemStack ingredientStack in slotIngredients[index - 1])
                {
                    if (ingredientStack != null && (ingredientStack.StackSize % 10 == 0))
                    {
                        if (slot.Itemstack.Collectible is ILiquidSink bucket)
                        {
                            int filled = bucket.TryPutLiquid(slot.Itemstack, ingredientStack, ingredientStack.StackSize);
                            if (filled > 0)
                            {
                                ingredientStack.StackSize -= filled;
                            }
                            if (ingredientStack.StackSize <= 0)
                            {
                                itemsToRemove.Add(ingredientStack); // Stage for removal
                            }
                            slot.MarkDirty();
                            MarkDirty();
                        }
                    }
                }
                // Removal happens after the loop because changing a List while it is being
                // enumerated throws.
                foreach (ItemStack item in itemsToRemove)
                {
                    slotIngredients[index - 1].Remove(item);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the door meshes from the mod's shapes, rotated about the block centre by the
        /// block's Y rotation, and three fire box meshes from the game's firepit shapes.
        /// </summary>
        private void EnsureMeshesGenerated()
        {
            if (meshesGenerated) return;
            
            doorOpenMesh = GenMesh(new AssetLocation("daldania:shapes/block/stovedooropen.json"));
            doorClosedMesh = GenMesh(new AssetLocation("daldania:shapes/block/stovedoorclosed.json"));
            doorOpenMesh.Rotate(new Vec3f(0.5f, 0, 0.5f), 0, Block.Shape.rotateY * GameMath.DEG2RAD, 0);
            doorClosedMesh.Rotate(new Vec3f(0.5f, 0, 0.5f), 0, Block.Shape.rotateY * GameMath.DEG2RAD, 0);

            fireMeshEmpty = GenMesh(new AssetLocation("game:shapes/block/wood/firepit/extinct-normal.json"));
            // Scaling by 0.9 about the corner origin moves the centre from 0.5 to 0.45; the 0.05
            // shift applied below puts it back at 0.5.
            fireMeshWithLogs = GenMesh(new AssetLocation("game:shapes/block/wood/firepit/construct5-normal.json")).Scale(Vec3f.Zero, 0.9f, 1, 0.9f);
            fireMeshLit = GenMesh(new AssetLocation("game:shapes/block/wood/firepit/lit-normal.json")).Scale(Vec3f.Zero, 0.9f, 1, 0.9f);

            // Move meshes up by 1/16th block vertically
            fireMeshEmpty.Translate(0f, 0.0625f, 0f);
            fireMeshWithLogs.Translate(0.05f, 0.0625f, 0.05f);
            fireMeshLit.Translate(0.05f, 0.0625f, 0.05f);


            meshesGenerated = true;
        }

        /// <summary>
        /// On the client, rebuilds the cached mesh for each of the four slots, or clears it when
        /// the slot is empty.
        /// </summary>
        private void UpdateItemMeshes()
        {
            if (!(Api is ICoreClientAPI capi)) return;

            if (Inventory == null)
            {
                Api.World.Logger.Error("[Stove] Inventory is NULL!");
                return;
            }

            for (int i = 0; i < 4; i++)  // Iterate over all four slots
            {
                if (i >= Inventory.Count)
                {
                    Api.World.Logger.Error("[Stove] Attempted to access invalid slot index: " + i);
                    return;
                }

                ItemSlot slot = Inventory[i];
                if (slot?.Itemstack != null)
                {
                    itemMeshes[i] = GenItemMesh(slot.Itemstack);
                    hasItemMesh[i] = true;
                }
                else
                {
                    itemMeshes[i] = null;
                    hasItemMesh[i] = false;
                }
            }
        }

        /// <summary>
        /// Tesselates an item directly, or a block from its shape base or the fallback
        /// game:shapes/block/&lt;path&gt;.json; returns null on the server or when a needed shape
        /// or tesselator is missing.
        /// </summary>
        private MeshData GenItemMesh(ItemStack itemStack)
        {
            if (!(Api is ICoreClientAPI capi)) return null;

            MeshData mesh = new MeshData(true);

            if (itemStack.Class == EnumItemClass.Item)
            {
                if (capi.Tesselator == null)
                {
                    Api.World.Logger.Error("[Stove] Tesselator is NULL! Cannot generate item mesh.");
                    return null;
                }
                capi.Tesselator.TesselateItem((Item)itemStack.Collectible, out mesh);
            }
            else if (itemStack.Class == EnumItemClass.Block)
            {
                var block = (Block)itemStack.Collectible;

                var shapeLocation = block.Shape?.Base ??
                    new AssetLocation("game:shapes/block/" + block.Code.Path + ".json");

                var shape = capi.Assets.TryGet(shapeLocation)?.ToObject<Shape>();

                if (shape == null)
                {
                    Api.World.Logger.Error($"[Stove] Shape missing for block {block.Code}! Tried path: {shapeLocation}");
                    return null;
                }

                capi.Tesselator.TesselateShape(block, shape, out mesh);
            }

            return mesh;
        }
        /// <summary>
        /// Centres of the four top-face quadrants at height 1, with the block centre for any other
        /// index.
        /// </summary>
        private Vec3f GetItemPosition(int index)
        { 
            switch (index)
                {
                    case 0: return new Vec3f(0.25f, 1.0f, 0.25f); 
                    case 1: return new Vec3f(0.75f, 1.0f, 0.25f);
                    case 2: return new Vec3f(0.25f, 1.0f, 0.75f);
                    case 3: return new Vec3f(0.75f, 1.0f, 0.75f);
                    default: return new Vec3f(0.5f, 1.0f, 0.5f);
                }
        }
        
        /// <summary>
        /// One transform per burner slot for the displayed items: a ±0.25 quadrant offset at height
        /// 1, turned by 90 degrees per unit of the block's "facing" attribute, defaulting to 0. The
        /// offsets are adjusted by whole blocks per facing because the turn happens about the
        /// origin.
        /// </summary>
        protected override float[][] genTransformationMatrices()
        {
            float[][] tfMatrices = new float[4][];
            for (int i = 0; i < 4; i++)
            {
                int rot = Block.Attributes?["facing"]?.AsInt() ?? 0;
                float x;
                float y = 1.0f;
                
                float z;
                switch (i)
                {
                    case 0: x = -0.25f; z = 0.25f; break;
                    case 1: x = -0.25f; z = -0.25f; break;
                    case 2: x = 0.25f; z = 0.25f; break;
                    case 3: x = 0.25f; z = -0.25f; break;
                    default: x = 0.5f; z = 0.5f; break;
                }
                switch (rot)
                {
                    case 1: x -= 1; break;
                    case 2: x -= 1; z -= 1; break;
                    case 3: z -= 1; break;
                    case 0: break;
                }
                tfMatrices[i] = new Matrixf()
                    .RotateYDeg(90 * rot)
                    .Translate(x, y, z)
                    .Scale(1.0f, 1.0f, 1.0f)
                    .Values;
            }
            return tfMatrices;
        }

        /// <summary>
        /// Adds the door mesh, then one fire box mesh chosen in order lit, logs loaded, empty, then
        /// any cached item meshes, and finally lets the base class add its displayed inventory
        /// meshes.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            EnsureMeshesGenerated();

            if (isDoorOpen)
            {
                mesher.AddMeshData(doorOpenMesh);
            } else
            {
                mesher.AddMeshData(doorClosedMesh);
            }
            if (isBurning)
            {
                mesher.AddMeshData(fireMeshLit);
            }
            else if (firewoodCount > 0)
            {
                mesher.AddMeshData(fireMeshWithLogs);
            }
            else
            {
                mesher.AddMeshData(fireMeshEmpty);
            }

            for (int i = 0; i < 4; i++)
            {
                if (hasItemMesh[i] && itemMeshes[i] != null)
                {
                    mesher.AddMeshData(itemMeshes[i]);
                }
            }
            
            return base.OnTesselation(mesher, tessThreadTesselator);
        }

        /// <summary>
        /// Loads a shape asset and tesselates it with this block's textures. On the server, or when
        /// the client API, tesselator or shape is unavailable, it returns an empty mesh so callers
        /// can add it without null checks.
        /// </summary>
        private MeshData GenMesh(AssetLocation assetLocation)
        {
            if (Api == null)
            {
                Api?.World.Logger.Error("[Stove] API is null when trying to generate mesh for: " + assetLocation);
                return new MeshData(true);
            }
            if (Api.Side != EnumAppSide.Client)
            {
                return new MeshData(true);
            }

            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (capi == null)
            {
                Api.World.Logger.Error("[Stove] ICoreClientAPI is null - Cannot generate mesh.");
                return new MeshData(true);
            }

            if (capi.Tesselator == null)
            {
                Api.World.Logger.Error("[Stove] Tesselator is null!");
                return new MeshData(true);
            }

            Shape shape = capi.Assets.TryGet(assetLocation)?.ToObject<Shape>();

            if (shape == null)
            {
                Api.World.Logger.Error("[Stove] Failed to load shape: " + assetLocation);
                return new MeshData(true);
            }

            capi.Tesselator.TesselateShape(Block, shape, out MeshData mesh);

            return mesh;
        }
    }
}
