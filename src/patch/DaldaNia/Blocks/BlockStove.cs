/*
 * Passes a right-click on the stove to the stove block entity at the clicked position; with no
 * such entity there, the base block's default handling runs.
 */
using Vintagestory.API.Common;

namespace daldania
{
    public class BlockStove : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityStove stove)
            {
                return stove.OnInteract(byPlayer, blockSel);
            }
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }
    }
}
