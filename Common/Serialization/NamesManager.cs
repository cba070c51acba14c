namespace Common.Serialization
{
    /// <summary>
    /// Handed to the remote hub and the synchronization controller, which only keep it.
    /// </summary>
    public class NamesManager
    {
    }
}
