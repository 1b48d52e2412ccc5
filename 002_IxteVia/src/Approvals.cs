namespace IxteVia;

/// <summary>
/// Allow grants a single action; AllowForDiscussion extends the grant to the rest of the
/// discussion.
/// </summary>
public enum Answer { Deny, Allow, AllowForDiscussion }

/// <summary>
/// Surfaces a decision to the person and reports whether it was granted.
/// </summary>
public delegate Task<bool> Approver(ApprovalRequest request, CancellationToken cancel);
