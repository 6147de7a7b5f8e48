namespace DorlaTor.Core.Extensions
{
    /// <summary>What ProcessExtensions.TryExecute ran and what came of it.</summary>
    public struct ProcessExecutionDetails
    {
        /// <summary>The executable's file name.</summary>
        public string ImageName { get; set; }

        /// <summary>The command line as logged (secret arguments masked); null when nothing started.</summary>
        public string ExecutedCommand { get; set; }

        public int ExitCode { get; set; }

        public string Output { get; set; }

        public string StandardError { get; set; }

        public string Error => StandardError;

        /// <summary>Started and, when waited for, exited with code 0 in time.</summary>
        public bool Success { get; set; }
    }
}
