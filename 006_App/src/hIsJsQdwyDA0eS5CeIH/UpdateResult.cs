namespace hIsJsQdwyDA0eS5CeIH
{
    /// <summary>What UpdaterContracts/IUpdaterClient.cs returns from ExecuteAsync; the code names no member of it.</summary>
    public class UpdateResult
    {
    }
}
