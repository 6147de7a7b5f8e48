/*
 * Internal contract that runs an asynchronous action, which takes a string and a cancellation
 * token, for a user email under progress.
 */
using Zenrora.Languages.Resources;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


namespace ProgressContracts
{
    #region Interfaces
    internal interface IProgressRunner
    {
        Task RunWithProgressAsync(string UserEmail, Func<string, CancellationToken, Task> LogoutAct, CancellationToken cancellationToken);
    }
    #endregion
}
