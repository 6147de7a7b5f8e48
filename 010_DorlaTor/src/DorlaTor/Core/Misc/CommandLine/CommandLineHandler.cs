namespace DorlaTor.Core.Misc.CommandLine
{
    /// <summary>Runs one command-line verb; the result tells whether it was carried out.</summary>
    public delegate bool CommandLineHandler(string[] args);
}
