using System.Collections.Generic;

namespace DroneDepot.ECS
{
    /// <summary>
    /// One component of type T per entity, packed at indices 0 to Length - 1. The views that
    /// GetComponents, GetIndices and GetEntities return read the pool as it is now, so they stay
    /// valid while components are created and destroyed.
    /// </summary>
    public class ComponentPool<T>
    {
        readonly List<T> components = new List<T>();
        readonly List<Entity> entities = new List<Entity>();
        readonly Dictionary<Entity, int> indices = new Dictionary<Entity, int>();

        public int Length => components.Count;

        public void CreateComponent(T component, Entity entity)
        {
            indices.Add(entity, components.Count);
            components.Add(component);
            entities.Add(entity);
        }

        /// <summary>
        /// The last component fills the destroyed slot, so the pool stays packed.
        /// </summary>
        public void DestroyComponent(Entity entity)
        {
            var index = indices[entity];
            var last = components.Count - 1;

            components[index] = components[last];
            entities[index] = entities[last];
            indices[entities[index]] = index;
            indices.Remove(entity);

            components.RemoveAt(last);
            entities.RemoveAt(last);
        }

        public Components GetComponents() => new Components(this);

        public Indices GetIndices() => new Indices(this);

        public Entities GetEntities() => new Entities(this);

        public IEnumerator<ComponentIndex<T>> GetEnumerator()
        {
            for (int i = 0; i < components.Count; ++i)
                yield return new ComponentIndex<T>(i);
        }

        public readonly struct Components
        {
            readonly ComponentPool<T> pool;

            internal Components(ComponentPool<T> pool) => this.pool = pool;

            public int Length => pool.components.Count;

            public T Read(ComponentIndex<T> index) => pool.components[index.value];

            public void Write(ComponentIndex<T> index, T value) => pool.components[index.value] = value;

            public List<T>.Enumerator GetEnumerator() => pool.components.GetEnumerator();
        }

        public readonly struct Indices
        {
            readonly ComponentPool<T> pool;

            internal Indices(ComponentPool<T> pool) => this.pool = pool;

            /// <summary>
            /// Throws when the entity has no component in this pool.
            /// </summary>
            public ComponentIndex<T> Read(Entity entity) => new ComponentIndex<T>(pool.indices[entity]);

            public bool HasComponent(Entity entity) => pool.indices.ContainsKey(entity);
        }

        public readonly struct Entities
        {
            readonly ComponentPool<T> pool;

            internal Entities(ComponentPool<T> pool) => this.pool = pool;

            public Entity Read(ComponentIndex<T> index) => pool.entities[index.value];
        }
    }
}
