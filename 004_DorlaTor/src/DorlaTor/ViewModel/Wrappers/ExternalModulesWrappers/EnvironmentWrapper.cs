/*
 * Forwards Exit to Environment.Exit, ending the process with that code.
 */
using global::System;

namespace DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers
{
  public class EnvironmentWrapper : IEnvironmentWrapper
  {
    public void Exit(int exitCode) => System.Environment.Exit(exitCode);
  }
}
