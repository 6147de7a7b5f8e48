namespace ViewModelContracts
{
    /// <summary>
    /// Marks the main page's view model: it keeps its messenger registrations when the navigation
    /// window moves to another page.
    /// </summary>
    public interface IMainPageHost
    {
    }
}
