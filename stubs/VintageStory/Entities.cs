// Stand-in for Vintage Story's API (Vintagestory.API.Common.Entities): the player's entity, written from how the stove calls it.
namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public EntityControls Controls = new EntityControls();
    }

    public class EntityControls
    {
        public bool CtrlKey;
    }
}
