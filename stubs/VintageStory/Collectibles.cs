// Stand-in for Vintage Story's API (Vintagestory.API.Common): asset codes, items, blocks and item stacks, written from how the stove calls them.
using System;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public class AssetLocation
    {
        public string Domain;
        public string Path;

        // "domain:path", or "path" in the game's own domain
        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath.IndexOf(':');
            Domain = colon < 0 ? "game" : domainAndPath.Substring(0, colon);
            Path = domainAndPath.Substring(colon + 1);
        }

        public AssetLocation(string domain, string path)
        {
            Domain = domain;
            Path = path;
        }

        public override bool Equals(object obj) => obj is AssetLocation other && other.Domain == Domain && other.Path == Path;

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() => Domain + ":" + Path;

        public static implicit operator string(AssetLocation location) => location?.ToString();
    }

    public enum EnumItemClass
    {
        Block,
        Item
    }

    public enum EnumSmeltType
    {
        Cook
    }

    public class CombustibleProperties
    {
        public EnumSmeltType SmeltingType;
        public int MeltingPoint;
        public float MeltingDuration;
        public JsonItemStack SmeltedStack;
    }

    public class JsonItemStack
    {
        public ItemStack ResolvedItemstack;
    }

    public class CollectibleObject
    {
        public AssetLocation Code;
        public CombustibleProperties CombustibleProps;

        // Kept on the stack, room temperature until set
        public float GetTemperature(IWorldAccessor world, ItemStack itemstack) => itemstack.Attributes.GetFloat("temperature", 20);

        /// <summary>
        /// The game also records when the temperature was set, so that a later GetTemperature can
        /// cool the stack by the time that has passed; this stub stores only the value, and reading
        /// it gives the same number back however long ago it was set.
        /// </summary>
        public void SetTemperature(IWorldAccessor world, ItemStack itemstack, float temperature) => itemstack.Attributes.SetFloat("temperature", temperature);
    }

    public class Item : CollectibleObject
    {
    }

    public class Block : CollectibleObject
    {
        public CompositeShape Shape;
        public JsonObject Attributes;
        public BlockSounds Sounds;
        public string EntityClass;

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
    }

    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateY;
    }

    public class BlockSounds
    {
        public AssetLocation Place;
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible;
            StackSize = stacksize;
        }

        public EnumItemClass Class => Collectible is Block ? EnumItemClass.Block : EnumItemClass.Item;

        public Block Block => Collectible as Block;

        public ItemStack Clone() => new ItemStack(Collectible, StackSize) { Attributes = Attributes.Clone() };

        /// <summary>
        /// The game returns the stack's translated display name here; this stub returns the bare
        /// code path, such as "stove" for "daldania:stove".
        /// </summary>
        public string GetName() => Collectible.Code.Path;

        // Stacks keep their collectible in memory, so there is only something to resolve when it is gone
        public bool ResolveBlockOrItem(IWorldAccessor world) => Collectible != null;

        public override string ToString() => StackSize + "x " + Collectible.Code + " " + Attributes;
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;

        public bool Empty => Itemstack == null;

        // Splits off up to quantity; the slot empties when nothing is left
        public ItemStack TakeOut(int quantity)
        {
            ItemStack split = Itemstack.Clone();
            split.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= split.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return split;
        }

        // Moves up to quantity into an empty sink or onto the same collectible, and returns how many moved
        public int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity)
        {
            // The game caps what moves at the room left under the sink collectible's maximum stack
            // size; this stub has no cap, so a sink stack can grow past that limit.
            if (Empty || !(sinkSlot.Empty || sinkSlot.Itemstack.Collectible == Itemstack.Collectible)) return 0;

            ItemStack moved = TakeOut(quantity);
            if (sinkSlot.Empty) sinkSlot.Itemstack = moved;
            else sinkSlot.Itemstack.StackSize += moved.StackSize;
            return moved.StackSize;
        }

        // The stand-in saves and draws on demand: there is nothing to sync
        public void MarkDirty()
        {
        }
    }

    public abstract class InventoryBase
    {
        protected ItemSlot[] slots;
        public string InventoryID;
        public ICoreAPI Api;

        public ItemSlot this[int slotId] => slots[slotId];

        public int Count => slots.Length;

        // Keeps the stacks that were loaded before
        public void LateInitialize(string inventoryID, ICoreAPI api)
        {
            InventoryID = inventoryID;
            Api = api;
        }

        public void ToTreeAttributes(ITreeAttribute tree)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                tree.SetItemstack("slot" + i, slots[i].Itemstack);
            }
        }

        public void FromTreeAttributes(ITreeAttribute tree)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i].Itemstack = tree.GetItemstack("slot" + i);
            }
        }
    }

    public class InventoryGeneric : InventoryBase
    {
        public InventoryGeneric(int quantitySlots, string inventoryID)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = new ItemSlot();
            InventoryID = inventoryID;
        }
    }
}
