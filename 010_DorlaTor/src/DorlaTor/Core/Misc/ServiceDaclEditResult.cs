namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// Outcome of an edit of a service's access list (ServiceHelper.DenyServiceDeletion and
    /// AllowServiceDeletion).
    /// </summary>
    public enum ServiceDaclEditResult
    {
        Applied,
        AlreadyAsRequested,
        ServiceMissing,
        Failed,
    }
}
