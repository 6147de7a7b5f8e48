/*
 * Holds account state; only token can change after construction, while the other properties are
 * init-only.
 */
namespace SwgAgent;

public class AccountStatus
{
    public bool enabled { get; init; }

    public string userId { get; init; }

    public string tenantId { get; init; }

    public string token { get; set; }
}
