namespace mBCoiJiRBC7W2p5t685 {
    
    /// <summary>
    /// The name is read-only through this interface, but implementers may change it internally.
    /// </summary>
    public interface INamed {
        string Name { get; }
    }
}
