using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Plan;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Plan;
using LannoDor.Database;

namespace LannoDor.Core.Services
{
    /// <summary>
    /// Read-side implementation of <see cref="Interfaces.IPlanService"/> — turns the project's stored
    /// planned-tasks data into sidebar weeks. It never writes.
    /// </summary>
    public class PlanService : IPlanService
    {
        private const string GroupPathSeparator = " > ";

        private readonly IDatabaseService _databaseService;
        private readonly IAccountService _accountService;
        private readonly IProjectService _projectService;

        public PlanService(IDatabaseService databaseService, IAccountService accountService, IProjectService projectService)
        {
            _databaseService = databaseService;
            _accountService = accountService;
            _projectService = projectService;
        }

        public async Task<PlanBoard> GetWeeks(Guid projectId, DateTime firstMonday, int weekCount)
        {
            var database = await _databaseService.GetUserDatabase(_accountService.Account, true);
            var itemRepository = await database.GetRepository<PlanItem>();
            var items = await itemRepository.List(i => i.ProjectId == projectId && i.IsActive);
            var resourceRepository = await database.GetRepository<PlanItemResource>();
            var assignments = await resourceRepository.List(a => a.ProjectId == projectId && a.IsActive);
            var resourceRepository2 = await database.GetRepository<PlanResource>();
            var resources = await resourceRepository2.List(r => r.IsActive);
            var project = await _projectService.GetSimpleProject(projectId);

            // ToDictionary throws if two active resources or groups share an Id.
            var resourceById = resources.ToDictionary(r => r.Id);
            var groups = items.Where(i => i.ItemType == PlanItemType.Group).ToDictionary(i => i.Id);
            // Assignments whose resource is inactive or missing are dropped; a task with no crews
            // gets an empty lookup entry, not an error.
            var crewsByTask = assignments
                .Where(a => resourceById.ContainsKey(a.ResourceId))
                .ToLookup(a => a.PlanItemId, a => resourceById[a.ResourceId].Name);

            // Rows are ordered by start day, then group path, then SortOrder, so rows in the same
            // group stay together and keep their manual order.
            var tasks = items
                .Where(i => IsDatedTask(i) || IsDatedMilestone(i))
                .Select(i => new { Item = i, Path = GroupPath(i, groups), IsMilestone = i.ItemType == PlanItemType.Milestone })
                .OrderBy(t => t.Item.StartDay)
                .ThenBy(t => t.Path, StringComparer.CurrentCulture)
                .ThenBy(t => t.Item.SortOrder)
                .ToList();

            // weekCount 0 yields no weeks, and a negative count throws from Enumerable.Range. The
            // time of firstMonday is dropped, but the day is not checked to be a Monday.
            var weeks = Enumerable.Range(0, weekCount)
                .Select(index => firstMonday.Date.AddDays(7 * index))
                .Select(weekStart => new PlanWeek
                {
                    WeekStart = weekStart,
                    Tasks = tasks
                        .Where(t => t.Item.StartDay < weekStart.AddDays(7) && LastDay(t.Item) >= weekStart)
                        .Select(t => new PlanTask
                        {
                            Id = t.Item.Id,
                            Name = t.Item.Name,
                            Start = t.Item.StartDay!.Value,
                            End = LastDay(t.Item),
                            GroupPath = t.Path,
                            Crews = crewsByTask[t.Item.Id].OrderBy(n => n, StringComparer.CurrentCulture).ToList(),
                            IsContinued = t.Item.StartDay < weekStart,
                            IsMilestone = t.IsMilestone
                        })
                        .ToList()
                })
                .ToList();

            return new PlanBoard
            {
                Weeks = weeks,
                HasTasks = tasks.Count > 0,
                ProjectedEnd = tasks.Count > 0 ? tasks.Max(t => LastDay(t.Item)) : null,
                PlannedStart = ToProjectDay(project?.StartDate, project?.Timezone),
                PlannedEnd = ToProjectDay(project?.EndDate, project?.Timezone)
            };
        }

        /// <summary>
        /// An EndDay strictly after StartDay means at least one covered day, so zero-length or
        /// reversed tasks never appear.
        /// </summary>
        private static bool IsDatedTask(PlanItem item) =>
            item.ItemType == PlanItemType.Task && item.StartDay != null && item.EndDay != null && item.EndDay > item.StartDay;

        /// <summary>
        /// Converts a project start/end instant to a calendar DATE, shifted into the project's own
        /// timezone when one is set. A missing date stays null.
        /// </summary>
        private static DateTime? ToProjectDay(DateTimeOffset? date, Timezone? timezone)
        {
            if (date == null) return null;
            var local = timezone != null ? date.Value.ToTimezone(timezone) : date.Value;
            return local.ToLocalTime().Date;
        }

        // Last calendar day covered: a MILESTONE is the single day it is recorded on (its StartDay),
        // while a Task's EndDay is exclusive, so its last day is the day before.
        private static DateTime LastDay(PlanItem item) =>
            item.ItemType == PlanItemType.Milestone ? item.StartDay!.Value : item.EndDay!.Value.AddDays(-1);

        /// <summary>
        /// A dated MILESTONE: <c>ItemType == Milestone</c>, with its ONE calendar day kept in <b>StartDay</b>.
        /// </summary>
        private static bool IsDatedMilestone(PlanItem item) =>
            item.ItemType == PlanItemType.Milestone && item.StartDay != null;

        /// <summary>
        /// The group-path a row sits under: its nesting path joined by "&gt; " (empty at top level).
        /// A missing/archived parent STOPS the walk rather than skipping it.
        /// </summary>
        private static string GroupPath(PlanItem item, IReadOnlyDictionary<Guid, PlanItem> groups)
        {
            var path = new List<string>();
            var seen = new HashSet<Guid>();
            var parentId = item.ParentItemId;
            // seen.Add stops the walk if a parent chain loops back on itself, and TryGetValue
            // stops it at the first parent that is not an active group, so only the nearest
            // unbroken chain is shown.
            while (parentId is { } pid && seen.Add(pid) && groups.TryGetValue(pid, out var group))
            {
                // Inserting at the front puts the outermost group first, e.g. "Site > Floor 2" for
                // a task inside Floor 2, which sits inside Site.
                path.Insert(0, group.Name);
                parentId = group.ParentItemId;
            }
            return string.Join(GroupPathSeparator, path);
        }
    }
}
