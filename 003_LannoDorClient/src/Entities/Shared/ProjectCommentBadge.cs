namespace LannoDor.Client.Entities.Shared;

public enum ProjectCommentBadge
{
    None,
    Approved,
    HasNewComment,
    HasNewPrivateComment,
    Rejected,
}
