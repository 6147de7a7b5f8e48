/*
 * Gives items a read-only name through one property.
 */
namespace NamedItems {
    
    public interface INamed {
        string Name { get; }
    }
}
