namespace DataContracts {
    /// <summary>
    /// Common contract of every result carried in a reply.
    /// </summary>
    public interface IBaseResult {
    }
}
