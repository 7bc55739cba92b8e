// Stand-in for the CredentialManagement package's enumerations.
namespace CredentialManagement
{
    /// <summary>
    /// How long a saved credential lasts.
    /// </summary>
    public enum PersistanceType
    {
        Session,
        LocalComputer,
        Enterprise
    }

    /// <summary>
    /// The answer of a credential prompt.
    /// </summary>
    public enum DialogResult
    {
        OK,
        Cancel
    }
}
