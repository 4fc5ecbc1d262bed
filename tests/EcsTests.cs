/*
 * Unit tests for the ECS pieces and the priority queue. They check ordering past the queue's
 * starting capacity, a pool keeping each entity's value after a removal from the middle moves the
 * last one, and a list removal keeping the order of the rest.
 */
using DroneDepot.ECS;
using DroneDepot.Utility.Native;
using Unity.Collections;
using Xunit;

namespace DroneDepot.Tests
{
    public class EcsTests
    {
        [Fact]
        public void QueuePopsSmallestPriorityFirstPastItsCapacity()
        {
            var queue = new NativePriorityQueue<int>(4, Allocator.Persistent);
            // 37 and 100 share no factor, so each priority from 0 to 99 comes up exactly once; for
            // example, i = 3 gets 11.
            for (int i = 0; i < 100; ++i)
                queue.Push(i, (i * 37) % 100);

            for (int priority = 0; priority < 100; ++priority)
            {
                Assert.Equal(priority, queue.TopPriority());
                Assert.Equal(priority, (queue.Pop() * 37) % 100);
            }
            Assert.Equal(0, queue.Length);
        }

        [Fact]
        public void PoolKeepsEachEntitysValueAfterDestroyingOneInTheMiddle()
        {
            var pool = new ComponentPool<int>();
            // Both views are taken before any component exists, checking that they read the pool
            // as it is later.
            var components = pool.GetComponents();
            var indices = pool.GetIndices();
            for (int id = 1; id <= 4; ++id)
                pool.CreateComponent(id * 10, new Entity(id));

            // Entity 2 sits at index 1, and entity 4 moves from index 3 into that slot.
            pool.DestroyComponent(new Entity(2));

            Assert.Equal(3, pool.Length);
            Assert.False(indices.HasComponent(new Entity(2)));
            foreach (var id in new[] { 1, 3, 4 })
            {
                var index = indices.Read(new Entity(id));
                Assert.Equal(id * 10, components.Read(index));
                Assert.Equal(new Entity(id), pool.GetEntities().Read(index));
            }
        }

        [Fact]
        public void RemoveElementKeepsTheOrderOfTheRest()
        {
            var pool = new ListComponentPool<int>();
            var index = pool.CreateListComponent(new Entity(1), 0);
            var lists = pool.GetComponents();
            for (int i = 0; i < 5; ++i)
                lists.Append(index, i);

            // Removes the value 1, held at index 1.
            lists.RemoveElement(index, 1);

            Assert.Equal(4, lists.GetListLength(index));
            Assert.Equal(new[] { 0, 2, 3, 4 }, new[] { lists.Read(index, 0), lists.Read(index, 1), lists.Read(index, 2), lists.Read(index, 3) });
        }
    }
}
