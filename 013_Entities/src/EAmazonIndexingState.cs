/*
 * Amazon indexing states, zero-based, so a default value reads as Started.
 */
namespace Entities
{
    public enum EAmazonIndexingState
    {
        Started,
        Finished,
        Error,
        Protected,
        Checked
    }
}
