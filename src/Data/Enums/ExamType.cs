namespace TORLANIX.Data.Enums;

/// <summary>
/// Identifies the exam type for routing to the correct sync table.
/// </summary>
public enum ExamType
{
    /// <summary>
    /// The values are fixed explicitly, so reordering the members leaves each one's number
    /// unchanged.
    /// </summary>
    Traditional = 0,
    Topic = 1,
    Subscription = 2,
    Term = 3
}

public enum IdIdentificationMode
{
    RegNo = 0,
    RollNo = 1,
    Both = 2
}
