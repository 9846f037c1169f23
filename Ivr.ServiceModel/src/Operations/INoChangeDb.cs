namespace Ivr.ServiceModel.Operations
{
    /// <summary>
    /// Marks a response whose request leaves the database unchanged, so the REST host does not
    /// count it as a database change.
    /// </summary>
    public interface INoChangeDb
    {
    }
}
