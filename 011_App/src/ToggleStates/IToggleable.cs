/*
 * Exposes an active flag beside separate enable and disable methods.
 */
namespace ToggleStates;

public interface IToggleable
{
    bool IsActive { get; set; }
    void Enable();
    void Disable();
}
