namespace DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers
{
    /// <summary>
    /// Interface describing a wrapper of <see cref="IProcessExitService"/> in <see cref="ViewModels.ViewModelLocator"/>.
    /// </summary>
    public interface IProcessExitService
    {
        /// <summary>
        /// Kills the UI process with the given exit code.
        /// </summary>
        /// <param name="exitCode">Application exit code.</param>
        void ForceExit(int exitCode);
    }
}
