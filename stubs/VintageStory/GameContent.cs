// Stand-in for Vintage Story's survival mod (VSSurvivalMod, Vintagestory.GameContent): display block entities, cooking recipes
// and containers, written from how the stove calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public interface IHeatSource
    {
        float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos);
    }

    public class InventoryDisplayed : InventoryGeneric
    {
        public InventoryDisplayed(BlockEntity be, int size, string invId) : base(size, invId)
        {
        }
    }

    public abstract class BlockEntityDisplay : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }

        public abstract string InventoryClassName { get; }

        protected abstract float[][] genTransformationMatrices();

        // Item meshes are made anew at each tesselation, so a changed slot only asks for a redraw
        protected void updateMesh(int index) => MarkDirty(true);

        public void RedrawAfterReceivingTreeAttributes(IWorldAccessor world)
        {
            if (Api != null) MarkDirty(true);
        }

        // Each displayed item's mesh, placed by its slot's transformation matrix
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            float[][] matrices = genTransformationMatrices();
            for (int i = 0; i < Inventory.Count; i++)
            {
                if (Inventory[i].Empty) continue;
                tessThreadTesselator.TesselateItem(Inventory[i].Itemstack.Collectible, out MeshData mesh);
                mesher.AddMeshData(mesh.MatrixTransform(matrices[i]));
            }
            return false;
        }
    }

    public class CookingRecipeIngredient
    {
        public AssetLocation Code;
        public int MinQuantity;
        public int MaxQuantity;
        public int PortionSize = 1; // items a portion: liquids come in many items

        public int Quantity(ItemStack stack) => stack.StackSize / PortionSize;
    }

    public class CookingRecipe
    {
        public string Code;
        public CookingRecipeIngredient[] Ingredients;

        public CookingRecipeIngredient GetIngrendientFor(ItemStack stack)
        {
            return Ingredients.FirstOrDefault(ingredient => ingredient.Code.Equals(stack.Collectible.Code));
        }

        // Every stack fits a distinct ingredient within its quantity range, and every ingredient is met
        public bool Matches(ItemStack[] inputStacks)
        {
            var unmatched = new List<ItemStack>(inputStacks);
            foreach (CookingRecipeIngredient ingredient in Ingredients)
            {
                ItemStack stack = unmatched.FirstOrDefault(s => ingredient.Code.Equals(s.Collectible.Code)
                    && ingredient.Quantity(s) >= ingredient.MinQuantity && ingredient.Quantity(s) <= ingredient.MaxQuantity);
                if (stack == null) return false;
                unmatched.Remove(stack);
            }
            return unmatched.Count == 0;
        }

        // A serving takes each ingredient's least quantity: as many as the scarcest ingredient allows
        public int GetQuantityServings(ItemStack[] stacks)
        {
            return stacks.Min(stack => GetIngrendientFor(stack).Quantity(stack) / GetIngrendientFor(stack).MinQuantity);
        }
    }

    public static class ApiAdditions
    {
        /// <summary>
        /// Works only when the API is this stub's Game, which keeps the recipes as a plain list.
        /// The game keeps cooking recipes in its recipe registry instead.
        /// </summary>
        public static List<CookingRecipe> GetCookingRecipes(this ICoreAPI api) => ((Host.Game)api).CookingRecipes;
    }

    public interface ILiquidSource
    {
        ItemStack GetContent(ItemStack containerStack);
        ItemStack TryTakeContent(ItemStack containerStack, int quantityItems);
    }

    public interface ILiquidSink
    {
        int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, int desiredItems);
    }

    // Holds one liquid under its stack's "contents" attribute, absent when empty
    public class BlockLiquidContainer : Block, ILiquidSource, ILiquidSink
    {
        public int CapacityItems;

        public ItemStack GetContent(ItemStack containerStack) => containerStack.Attributes.GetItemstack("contents");

        public ItemStack TryTakeContent(ItemStack containerStack, int quantityItems)
        {
            ItemStack content = GetContent(containerStack);
            if (content == null) return null;

            var contentSlot = new ItemSlot { Itemstack = content };
            ItemStack taken = contentSlot.TakeOut(quantityItems);
            containerStack.Attributes["contents"] = contentSlot.Itemstack;
            return taken;
        }

        // Puts what fits of the same liquid, and returns how many items went in
        public int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, int desiredItems)
        {
            ItemStack content = GetContent(containerStack);
            if (content != null && content.Collectible != liquidStack.Collectible) return 0;

            int moved = Math.Min(Math.Min(desiredItems, liquidStack.StackSize), CapacityItems - (content?.StackSize ?? 0));
            if (moved <= 0) return 0;

            content ??= new ItemStack(liquidStack.Collectible, 0);
            content.StackSize += moved;
            containerStack.Attributes["contents"] = content;
            return moved;
        }
    }

    public class BlockCookedContainer : Block
    {
        public void SetContents(string recipeCode, ItemStack containerStack, ItemStack[] stacks, int quantityServings = 1)
        {
            var contents = new TreeAttribute();
            for (int i = 0; i < stacks.Length; i++)
            {
                contents.SetItemstack(i.ToString(), stacks[i]);
            }
            containerStack.Attributes["contents"] = contents;
            containerStack.Attributes["recipeCode"] = recipeCode;
            containerStack.Attributes.SetInt("quantityServings", quantityServings);
        }
    }
}
