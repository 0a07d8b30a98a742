/*
 * Registers the stove's block and block-entity classes under the string codes that block
 * definitions use to name them.
 */
using Vintagestory.API.Common;

namespace daldania
{
    public class DaldaNiaModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            api.RegisterBlockClass("daldania.BlockStove", typeof(BlockStove));
            api.RegisterBlockEntityClass("daldania.BlockEntityStove", typeof(BlockEntityStove));
        }
    }
}
