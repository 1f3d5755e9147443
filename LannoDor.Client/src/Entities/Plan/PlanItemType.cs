/*
 * Plan item kinds are numbered from one, so a default zero value names no kind.
 */
namespace LannoDor.Client.Entities.Plan;

public enum PlanItemType { Group = 1, Task = 2, Milestone = 3 }
