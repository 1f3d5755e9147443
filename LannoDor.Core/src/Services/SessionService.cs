/*
 * Tracks how long the signed-in account spends on each element and project, storing the time as
 * UserSession rows in the account's stats database. Account changes are handled one at a time: the
 * previous context is closed, then Initialize closes leftover sessions, starts a sync and wires
 * the focus-driven update loop plus a periodic sync. While the app has focus, a timer adds elapsed
 * seconds to every open session. Focus loss, element switches, account changes and quitting close
 * sessions. _sessionLock serialises reads and writes of session rows across the update loop, the
 * closing paths and the dirty-flag clearing in the sync part.
 */
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Stats;
using LannoDor.Core.Comparers;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.Services;

public partial class SessionService
{
    private readonly IAccountService _accountService;
    private readonly IProjectService _projectService;
    private readonly IDatabaseService _db;
    private readonly ILogger _logger;
    private readonly ISessionManager _sessionManager;
    private readonly StatsServiceClient _statsServiceClient;
    private readonly IDeviceInfo _deviceInfo;
    private readonly IConnectivityService _connectivityService;
    /// <summary>
    /// Allows one holder at a time; the callers that take it wait at most SessionLockTimeout and
    /// carry on unlocked if that time runs out.
    /// </summary>
    private readonly SemaphoreSlim _sessionLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Setting Disposable on a SerialDisposable disposes whatever it held, which is how
    /// DisposeCurrentSubscriptions stops the loops.
    /// </summary>
    private readonly SerialDisposable _syncSubscriptions = new SerialDisposable();
    private readonly SerialDisposable _sessionsSubscriptions = new SerialDisposable();
    Account? _account;
    /// <summary>
    /// Time the app last gained focus, null while unfocused; the closing paths count uncounted time
    /// from it.
    /// </summary>
    DateTimeOffset? _lastFocused;
    /// <summary>
    /// Running session update; timer ticks and focus loss join it rather than starting an
    /// overlapping one.
    /// </summary>
    Task? _updateSessionTask;

    public SessionService(
        IAccountService accountService, IProjectService projectService,
        IDatabaseService databaseService,
        ISessionManager sessionManager,
        StatsServiceClient statsServiceClient,
        IDeviceInfo deviceInfo,
        IConnectivityService connectivityService,
        ILoggerFactory loggerFactory)
    {
        _db = databaseService;
        _sessionManager = sessionManager;
        _accountService = accountService;
        _projectService = projectService;
        _statsServiceClient = statsServiceClient;
        _deviceInfo = deviceInfo;
        _connectivityService = connectivityService;

        _logger = loggerFactory.GetLogger<SessionService>();

        // Concat waits for each HandleAccountChanged to complete before starting the next, so an
        // old account is fully closed before a new one is set up.
        _ = _accountService.GetAndObserveAccountChanged()
            .Select(account => Observable.FromAsync(() => HandleAccountChanged(account)))
            .Concat()
            .Subscribe();
    }

    async Task HandleAccountChanged(Account? account)
    {
        // The reset runs while _account still refers to the previous account, so that account's
        // open sessions are closed in its own database.
        await ResetContext();
        if (account is not null)
        {
            _account = account;
            var initTask = Initialize();
            await initTask.Safe($"Unable to initialize sessions for user {account.Id}");
        }
    }

    async Task Initialize()
    {
        // Rows still open at this point are closed without adding time; only the one-second
        // minimum and the end-of-day cap apply.
        await CloseActiveSessions(updateDuration: false);
        SyncUp().FireAndForget();

        var observeGotFocus = _sessionManager.GetAndObserveHasFocus().IsValueTrue();
        var observeLostFocus = _sessionManager.GetAndObserveHasFocus().IsValueFalse();
        // Each focus gain starts this timer afresh. SelectManyDisposePrevious drops the timer of
        // any earlier focus. TakeUntil ends the timer on focus loss, after clearing _lastFocused
        // and doing a last update counted from the focus time.
        var observeUpdateSessions = Observable.Interval(Constants.Sessions.SessionLoopDuration);

        // takes into account that a user might navigate times and times inside a same project
        // by just taking the most recent status change
        // it makes the time engaged in another project accurate
        observeGotFocus
            .Select(_ => DateTimeOffset.Now)
            .Do(lastFocused => _lastFocused = lastFocused)
            .SelectManyDisposePrevious(lastFocused => observeUpdateSessions
                .Do(_ => UpdateSessions(lastFocused, DateTimeOffset.Now).FireAndForget())
                .TakeUntil(observeLostFocus
                    .Do(_ => _lastFocused = null)
                    .Do(_ => UpdateSessions(lastFocused, DateTimeOffset.Now).FireAndForget())))
            .LogException()
            .Subscribe()
            .DisposeWith(_sessionsSubscriptions);

        // periodically try to sync up local stats
        Observable.Interval(Constants.Sessions.SyncLoopDuration)
            .Subscribe(_ => SyncUp().FireAndForget())
            .DisposeWith(_syncSubscriptions);
    }

    async Task ResetContext()
    {
        // Subscriptions are stopped first so that no timer tick updates sessions while they are
        // being closed or after the account is cleared.
        DisposeCurrentSubscriptions();
        await CloseActiveSessions();
        _account = null;
    }

    void DisposeCurrentSubscriptions()
    {
        _sessionsSubscriptions.Disposable = null;
        _syncSubscriptions.Disposable = null;
    }

    public async Task CreateSession(Guid elementId, Guid projectId, ElementType elementType)
    {
        var project = await _projectService.GetSimpleProject(projectId);
        // Sessions need an organization, so a project without one is logged and skipped.
        if (project.OrganizationId is null)
        {
            _logger.Warn("Unable to create sessions for user {0} project {1}; project doesn't refer to a valid organization.", _account?.Id, projectId);
            return;
        }

        await CreateSessionElement(elementId, project.OrganizationId.Value, projectId, elementType);
    }

    async Task CreateSessionElement(Guid elementId, Guid organizationId, Guid projectId, ElementType elementType)
    {
        if (_account is null) return;
        
        // close current sessions and then create new one
        Task cleanupTask = elementType == ElementType.Module
            ? CloseSessions(elementType)
            : CloseSession(elementId);

        // A module closes every open module session, so the new one replaces any open module
        // session; other types close only open sessions of the same element.
        await cleanupTask;

        var now = DateTimeOffset.Now;

        var statsDb = await _db.GetStatsDatabase(_account);
        var userSessionRepo = await statsDb.GetRepository<UserSession>();

        // The new row starts at zero seconds with StartTime and UpdatedOn both set to now, and it
        // is dirty so the next sync uploads it.
        var session = new UserSession
        {
            Id = Guid.NewGuid(),
            Duration = 0,
            ElementId = elementId,
            ElementType = elementType,
            StartTime = now,
            UpdatedOn = now,
            ProjectId = projectId,
            OrganizationId = organizationId,
            IsDirty = true
        };

        await userSessionRepo.Insert(session);
    }

    public async Task CloseSession(Guid elementId)
    {
        // An empty id is ignored rather than matched against rows.
        if (elementId == Guid.Empty) return;

        await CloseSessions(s => s.ElementId == elementId && s.EndTime == null);
    }

    public async Task CloseActiveSessionsBeforeQuit()
    {
        // Unlike the account-change path, the lock is skipped here, so quitting never waits on
        // _sessionLock.
        DisposeCurrentSubscriptions();
        await CloseActiveSessions(useLock: false);
        await SyncUp(useLock: false);
    }

    public Task CloseActiveSessions(bool updateDuration = true, bool useLock = true)
        => CloseSessions(s => s.EndTime == null, updateDuration, useLock);

    Task CloseSessions(ElementType elementType)
        => CloseSessions(s => s.ElementType == elementType && s.EndTime == null);

    private async Task CloseSessions(Expression<Func<UserSession, bool>> predicate, bool updateDuration = true, bool useLock = true)
    {
        if (_account is null) return;

        var statsDb = await _db.GetStatsDatabase(_account);
        var userSessionRepo = await statsDb.GetRepository<UserSession>();

        var lockEntered = false;
        try
        {
            if (useLock) lockEntered = await _sessionLock.WaitAsync(Constants.Sessions.SessionLockTimeout);
            var sessions = await userSessionRepo.List(predicate);

            if (sessions.None()) return;

            // With updateDuration, time since _lastFocused, or since the last update if that is
            // later, is added before closing. For example, focus at 09:00:00, last update 09:00:40
            // and a close at 09:01:00 add 20 seconds.
            CloseSessions(
                sessions,
                updateDuration ? _lastFocused : null,
                DateTimeOffset.Now);

            await userSessionRepo.UpdateAll(sessions);
        }
        finally
        {
            if (lockEntered) _sessionLock.Release();
        }
    }

    void CloseSessions(IEnumerable<UserSession> sessions, DateTimeOffset? lastGotFocus, DateTimeOffset endTime)
    {
        foreach (var session in sessions)
        {
            if (lastGotFocus != null) UpdateSession(session, (DateTimeOffset)lastGotFocus, endTime);
            CloseSession(session, endTime);
        }
    }

    void CloseSession(UserSession session, DateTimeOffset endTime)
    {
        // A session always counts at least one second, even when it is closed without any update.
        session.Duration = Math.Max(session.Duration, 1);
        // A session started on an earlier local date ends at the end-of-day value of its start.
        // For example, a session started at 23:30 yesterday and closed at 08:00 today gets that
        // value, not 08:00.
        session.EndTime = session.StartTime.LocalDateTime.Date < endTime.Date ? session.StartTime.ToLocalEndOfDay() : endTime;
        session.UpdatedOn = endTime;
        session.IsDirty = true;
    }

    async Task UpdateSessions(DateTimeOffset lastGotFocus, DateTimeOffset now)
    {
        // A call made while a run is still going awaits that run, and its own times are dropped.
        if (_updateSessionTask is null || _updateSessionTask.HasFinished())
            _updateSessionTask = UpdateSessionsInternal(lastGotFocus, now).Safe("Unable to update sessions.");

        await _updateSessionTask;
    }

    async Task UpdateSessionsInternal(DateTimeOffset lastGotFocus, DateTimeOffset now)
    {
        // Less than half a second after focus, nothing is counted.
        if (_account is null || (now - lastGotFocus).TotalSeconds < 0.5) return;

        var statsDb = await _db.GetStatsDatabase(_account);
        var userSessionRepo = await statsDb.GetRepository<UserSession>();

        var lockEntered = false;
        try
        {
            // Unlike the closing paths, this method always tries to take the lock.
            lockEntered = await _sessionLock.WaitAsync(Constants.Sessions.SessionLockTimeout);
            var activeSessions = await userSessionRepo.List(s => s.EndTime == null);

            if (activeSessions.None()) return;

            // Open sessions begun before today's date are split at midnight: the old row is closed
            // and a fresh copy carries on today.
            var yesterdaySessions = activeSessions.Where(s => s.StartTime.LocalDateTime.Date < now.Date).ToArray();
            // ToArray runs the iterator now, which also closes the yesterday rows before they are
            // saved.
            var newSessions = ReplaceYesterdaySessions(yesterdaySessions, lastGotFocus, now).ToArray();
            var sessionsToUpdate = activeSessions.Except(yesterdaySessions).Concat(newSessions).ToArray();

            UpdateSessions(sessionsToUpdate, lastGotFocus, now);

            // activeSessions still holds the closed yesterday rows, so they are saved here, while
            // the copies are inserted as new rows.
            await userSessionRepo.UpdateAll(activeSessions);
            await userSessionRepo.InsertAll(newSessions);
        }
        finally
        {
            if (lockEntered) _sessionLock.Release();
        }
    }

    void UpdateSessions(IEnumerable<UserSession> sessions, DateTimeOffset lastGotFocus, DateTimeOffset now)
    {
        foreach (var session in sessions)
        {
            UpdateSession(session, lastGotFocus, now);
        }
    }

    void UpdateSession(UserSession session, DateTimeOffset lastGotFocus, DateTimeOffset now)
    {
        // Time counts from whichever is later, the focus time or the last update, so unfocused
        // gaps are not counted. For example, UpdatedOn 10:00:00, focus 10:00:20 and now 10:00:50
        // add 30 seconds and move UpdatedOn to 10:00:50.
        var diffTime = lastGotFocus > session.UpdatedOn ? lastGotFocus : session.UpdatedOn;

        var durationToAdd = (int)Math.Round((now - diffTime).TotalSeconds);

        // A zero or negative step leaves the row untouched, dirty flag included.
        if (durationToAdd <= 0) return;

        session.Duration += durationToAdd;
        session.UpdatedOn = now;
        session.IsDirty = true;
    }

    private IEnumerable<UserSession> ReplaceYesterdaySessions(IEnumerable<UserSession> yesterdaySessions, DateTimeOffset lastGotFocus, DateTimeOffset now)
    {
        foreach (UserSession session in yesterdaySessions)
        {
            // The copy keeps the element, project and organization but gets a new identity. Its
            // UpdatedOn is set to midnight, so its first update counts from focus or midnight,
            // whichever is later.
            var newSession = session.CloneAsNewEntity();
            newSession.StartTime = now.Date; // today, in local
            newSession.UpdatedOn = newSession.StartTime;
            newSession.Duration = 0;
            newSession.IsDirty = true;

            // The old row first gets its time up to the end of its start day; if focus came after
            // that point, nothing is added. CloseSession then caps the row's end at that same
            // point, because its start date is before now.
            UpdateSession(session, lastGotFocus, session.StartTime.ToLocalEndOfDay());
            CloseSession(session, now);

            yield return newSession;
        }
    }
}
