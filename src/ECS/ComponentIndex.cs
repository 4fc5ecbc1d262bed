namespace DroneDepot.ECS
{
    /// <summary>
    /// Position of a component in its pool.
    /// </summary>
    public struct ComponentIndex<T>
    {
        public int value;

        public ComponentIndex(int value)
        {
            this.value = value;
        }
    }
}
