namespace UpdaterContracts
{
    /// <summary>What UpdaterContracts/IUpdaterClient.cs returns from ExecuteAsync; the code names no member of it.</summary>
    public class UpdateResult
    {
    }
}
