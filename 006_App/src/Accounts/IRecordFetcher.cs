/*
 * Declares an internal asynchronous contract that yields one Record per call.
 */
using System.Threading.Tasks;

namespace Accounts
{
    internal interface IRecordFetcher
    {
        Task<Record> FetchRecordsAsync();
    }
}
