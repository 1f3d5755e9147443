/*
 * Lists the kinds of entities a sync pass reports progress for.
 */
namespace LannoDor.Core.Interfaces;

public enum SyncEntity
{
	/// <summary>
	/// None is explicitly 0, so default(SyncEntity) is None. The rest number on from 1 in
	/// declaration order, for example Folder is 1 and PlanResource is 22, so inserting or
	/// reordering members shifts their numeric values.
	/// </summary>
	None = 0,
	Folder,
	Version,
	Document,
	Issue,
	SmartPath,
	Discipline,
	IssueCategory,
	IssueType,
	IssueLocation,
	IssuePriority,
	IssueCustomFields,
	IssueCustomValues,
	SmartPathAnnotation,
	SmartPathGeometry,
	SmartPathLabel,
	SmartPathGeometryLabelRelation,
	SmartPathTakeoffSnapshotDocument,
	SmartPathTakeoffSnapshotPermission,
	SmartPathTakeoffSnapshot,
	PlanItem,
	PlanItemResource,
	PlanResource
}
