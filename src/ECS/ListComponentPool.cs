using System.Collections.Generic;

namespace DroneDepot.ECS
{
    /// <summary>
    /// One list of T per entity, kept in a ComponentPool of lists, so list indices are packed the
    /// same way.
    /// </summary>
    public class ListComponentPool<T>
    {
        readonly ComponentPool<List<T>> lists = new ComponentPool<List<T>>();

        /// <summary>
        /// Gives the entity a list of length default elements and returns its index.
        /// </summary>
        public ComponentIndex<T> CreateListComponent(Entity entity, int length)
        {
            lists.CreateComponent(new List<T>(new T[length]), entity);
            return new ComponentIndex<T>(lists.Length - 1);
        }

        public void DestroyListComponent(Entity entity) => lists.DestroyComponent(entity);

        public Indices GetIndices() => new Indices(lists.GetIndices());

        public Components GetComponents() => new Components(lists.GetComponents());

        public readonly struct Indices
        {
            readonly ComponentPool<List<T>>.Indices indices;

            internal Indices(ComponentPool<List<T>>.Indices indices) => this.indices = indices;

            public ComponentIndex<T> Read(Entity entity) => new ComponentIndex<T>(indices.Read(entity).value);
        }

        public readonly struct Components
        {
            readonly ComponentPool<List<T>>.Components lists;

            internal Components(ComponentPool<List<T>>.Components lists) => this.lists = lists;

            List<T> List(ComponentIndex<T> index) => lists.Read(new ComponentIndex<List<T>>(index.value));

            public T Read(ComponentIndex<T> index, int i) => List(index)[i];

            public void Write(ComponentIndex<T> index, int i, T value) => List(index)[i] = value;

            public int GetListLength(ComponentIndex<T> index) => List(index).Count;

            public void Append(ComponentIndex<T> index, T value) => List(index).Add(value);

            /// <summary>
            /// The elements after i move up one, keeping their order.
            /// </summary>
            public void RemoveElement(ComponentIndex<T> index, int i) => List(index).RemoveAt(i);
        }
    }
}
