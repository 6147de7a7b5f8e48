namespace Accounts
{
    /// <summary>What Accounts/IRecordFetcher.cs fetches; the code names no member of it.</summary>
    public class Record
    {
    }
}
