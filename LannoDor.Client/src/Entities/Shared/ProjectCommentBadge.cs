/*
 * The mark a comment carries, stored in Comment.Badge; None means no mark.
 */
namespace LannoDor.Client.Entities.Shared;

public enum ProjectCommentBadge
{
    None,
    Approved,
    Rejected,
    HasNewComment,
    HasNewPrivateComment,
}
