namespace DroneDepot.ECS
{
    /// <summary>
    /// An id that components are attached to. Real ids start at 1, so Entity.Null equals
    /// default(Entity): a field never set holds no entity.
    /// </summary>
    public readonly record struct Entity(int ID)
    {
        public static readonly Entity Null = default;
    }
}
