namespace Selbeto.Data.Enums {
    /// <summary>
    /// Uninitialized (0) is what an unset field holds; Selbeto is 1 and Container is 2.
    /// </summary>
    public enum EntityTypeEnum {
        Uninitialized,
        Selbeto,
        Container
    }
}
