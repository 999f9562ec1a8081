namespace TORLANIX.Data.Enums;

/// <summary>
/// Result status enum for processed OMR results.
/// </summary>
public enum ResultStatus
{
    /// <summary>
    /// These members have no explicit values, so inserting one shifts the numbers of those after
    /// it. IResultRepository passes status as a string such as "VALID", so renaming a member
    /// changes that text.
    /// </summary>
    VALID,
    FIXED,
    ERROR,
    ID_ERR,
    NO_KEY,
    PENDING
}
