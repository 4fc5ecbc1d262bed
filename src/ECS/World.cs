namespace DroneDepot.ECS
{
    /// <summary>
    /// Hands out entities. Ids are never reused, so a queued entity whose components are gone can
    /// not be mistaken for a newer one.
    /// </summary>
    public class World
    {
        int lastId;

        public Entity CreateEntity()
        {
            return new Entity(++lastId);
        }

        /// <summary>
        /// An entity is only its id; its components live in the pools and go with them, and its
        /// id is never handed out again, so nothing is left here to free.
        /// </summary>
        public void DestroyEntity(Entity entity)
        {
        }
    }
}
