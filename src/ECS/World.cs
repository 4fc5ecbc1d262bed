using System.Collections.Generic;

namespace DroneDepot.ECS
{
    /// <summary>
    /// Hands out entities. Ids are never reused, so a queued entity whose components are gone can
    /// not be mistaken for a newer one.
    /// </summary>
    public class World
    {
        int lastId;
        readonly HashSet<Entity> entities = new HashSet<Entity>();

        public Entity CreateEntity()
        {
            var entity = new Entity(++lastId);
            entities.Add(entity);
            return entity;
        }

        public void DestroyEntity(Entity entity)
        {
            entities.Remove(entity);
        }
    }
}
