/*
 * Tracks whether the app may use the network. It combines a connectivity state that subclasses set
 * with a ForceOffline feature flag, and publishes changes through ObserveIsConnected.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Maui.Networking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Settings;

namespace LannoDor.Core.Services;

public abstract class BaseConnectivityService : IConnectivityService
{
    protected readonly IConnectivity Connectivity;
    private bool _isConnected;
    private bool _forceOffline;
    private readonly IFeatureService _featureService;
    protected bool UseCellData { get; private set; }

    public bool IsConnected
    {
        // With ForceOffline on, this reads false even when the network is up.
        get => _isConnected && !_forceOffline;
        protected set
        {
            // Only a real change of the raw state is published.
            if (_isConnected != value)
            {
                _isConnected = value;
                NotifyIsConnected();
            }
        }
    }

    protected abstract void InitIsConnected();

    /// <summary>
    /// Has no replay, so subscribers only receive values pushed after they subscribe.
    /// </summary>
    private readonly Subject<bool> _isConnectedSubject = new();

    public BaseConnectivityService(IConnectivity connectivity, IFeatureService featureService)
    {
        Connectivity = connectivity;
        _featureService = featureService;
        // The flag's change stream is merged with one initial read, so _forceOffline is set at
        // start and on each later change. Every emission notifies, even when the value is
        // unchanged.
        _featureService.ObserveFeature(FeatureFlags.ForceOffline).Merge(
                Observable.FromAsync(() => _featureService.IsFeatureEnabled(FeatureFlags.ForceOffline))
                    .FirstAsync())
            .Subscribe(value =>
            {
                _forceOffline = value;
                NotifyIsConnected();
            });
    }

    public IObservable<bool> ObserveIsConnected() => _isConnectedSubject;

    public void RegisterUserCellData(IObservable<bool> userCellData)
    {
        userCellData.Subscribe(useCellData =>
        {
            UseCellData = useCellData;
            // Each change of the cell data preference makes the subclass recompute its state.
            InitIsConnected();
        });
    }

    private void NotifyIsConnected() => _isConnectedSubject.OnNext(IsConnected);
}
