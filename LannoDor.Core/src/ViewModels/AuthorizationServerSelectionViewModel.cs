namespace LannoDor.Core.ViewModels;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using MvvmCross.ViewModels;

using LannoDor.Client.Entities;
using LannoDor.Client.Extensions;

using global::Models.Navigation;

using LannoDor.Core.Extensions;
using LannoDor.Core.Services;

/// <summary>
///     Represents the view model for selecting an authorization server in mvx navigation.
/// </summary>
public class AuthorizationServerSelectionViewModel : BaseViewModel<AuthNavModel>
{
  private string _email;
  private AuthorizationServer[] _authorizationServers;
  private AuthorizationServer _selectedAuthorizationServer;
  private bool _hasPendingConnection;
  private string _message;
  private string _errorMessage;

  /// <summary>
  ///     Initializes a new instance of the <see cref="AuthorizationServerSelectionViewModel" /> class.
  /// </summary>
  /// <param name="resourceSyncService">The sync service.</param>
  public AuthorizationServerSelectionViewModel(ResourceSyncService resourceSyncService)
  {
    // Shows a progress message while sign-in finishes, and raises every property again when the
    // language changes so the localized texts update.
    Observe(this._authorizationServerService.ObserveCompletingAuthentication(),
        _ => Message = Localize("authorizationserver_completing_authentication"));

    Observe(resourceSyncService.ObserveLanguage(), _ => RaiseAllPropertiesChanged());
  }

  /// <summary>
  ///     Gets a value indicating whether presented using the navigation backward.
  /// </summary>
  /// <value>
  ///     A value indicating whether presented using the navigation backward.
  /// </value>
  public bool IsNavigatedBack { get; set; }

  /// <summary>
  ///     Gets a value indicating whether authorization server selection can be made.
  /// </summary>
  /// <value>
  ///     A value indicating whether authorization server selection can be made.
  /// </value>
  public bool CanSelectAuthorizationServer => (this.AuthorizationServers?.Length > 1 && !this.HasPendingConnection)
                                            || this.ErrorMessageVisible;

  /// <summary>
  ///     Gets or sets the email.
  /// </summary>
  /// <value>
  ///     The email.
  /// </value>
  public string Email
  {
    get => _email;
    set => SetProperty(ref _email, value);
  }

  /// <summary>
  ///     Gets or sets the authorization servers.
  /// </summary>
  /// <value>
  ///     The authorization servers.
  /// </value>
  public AuthorizationServer[] AuthorizationServers
  {
    get => _authorizationServers;
    set
    {
      // Keeps servers sorted by name; null stays null.
      if (SetProperty(ref _authorizationServers, value?.OrderBy(x => x.Name).ToArray()))
      {
        RaisePropertyChanged(() => CanSelectAuthorizationServer);
      }
    }
  }

  /// <summary>
  ///     Gets or sets the selected authorization server.
  /// </summary>
  /// <value>
  ///     The selected authorization server.
  /// </value>
  public AuthorizationServer SelectedAuthorizationServer
  {
    get => _selectedAuthorizationServer;
    set
    {
      if (SetProperty(ref _selectedAuthorizationServer, value))
      {
        ContinueAuthorizationServerSelectionCommand.RaiseCanExecuteChanged();
        RaisePropertyChanged(() => SelectedAuthorizationServer);
      }
    }
  }

  /// <summary>
  ///     Gets or sets a value indicating whether an authorization server connection is pending.
  /// </summary>
  /// <value>
  ///     A value indicating whether an authorization server connection is pending.
  /// </value>
  public bool HasPendingConnection
  {
    get => _hasPendingConnection;
    set
    {
      if (SetProperty(ref _hasPendingConnection, value))
      {
        ContinueAuthorizationServerSelectionCommand.RaiseCanExecuteChanged();
        RaisePropertyChanged(() => CanSelectAuthorizationServer);
      }
    }
  }

  /// <summary>
  ///     Gets or sets the selection and connection message.
  /// </summary>
  /// <value>
  ///     The selection and connection message.
  /// </value>
  public string Message
  {
    get => _message;
    set => SetProperty(ref _message, value);
  }

  /// <summary>
  ///     Gets or sets the error message.
  /// </summary>
  /// <value>
  ///     The error message.
  /// </value>
  public string ErrorMessage
  {
    get => _errorMessage;
    set
    {
      if (SetProperty(ref _errorMessage, value))
      {
        RaisePropertyChanged(() => ErrorMessageVisible);
        RaisePropertyChanged(() => CanSelectAuthorizationServer);
      }
    }
  }

  /// <summary>
  ///     Gets a value indicating whether the error message is visible.
  /// </summary>
  /// <value>
  ///     A value indicating whether the error message is visible.
  /// </value>
  public bool ErrorMessageVisible => !string.IsNullOrEmpty(this._errorMessage);

  /// <summary>
  ///     Gets the continue authorization server selection command.
  /// </summary>
  /// <value>
  ///     The continue authorization server selection command.
  /// </value>
  public ICommand ContinueAuthorizationServerSelectionCommand { get; private set; }

  /// <summary>
  ///     Gets the navigate back command.
  /// </summary>
  /// <value>
  ///     The navigate back command.
  /// </value>
  public ICommand NavigateBackCommand { get; private set; }

  /// <summary>
  /// Initializes with the specified email.
  /// </summary>
  /// <param name="email">The email.</param>
  /// <param name="servers">The servers.</param>
  /// <param name="isNavigatedBack"></param>
  public void Init(string email, string servers = null, bool isNavigatedBack = false)
  {
    Email = email;
    IsNavigatedBack = isNavigatedBack;
    // The servers arrive as a serialized array; without them, ReadyAsync fetches them by email.
    AuthorizationServers = servers != null ? servers.Deserialize<AuthorizationServer[]>() : null;
  }

  /// <inheritdoc />
  public override void Prepare(AuthNavModel parameter)
  {
    Email = parameter.Email;
    IsNavigatedBack = parameter.IsNavigatedBack;
    AuthorizationServers = parameter.Servers;
  }

  /// <inheritdoc />
  public override async Task ReadyAsync()
  {
    if (AuthorizationServers == null)
    {
      AuthorizationServers = await _authorizationServerService.GetAuthorizationServers(Email);
    }
    
    // With a single server there is nothing to choose. Coming back goes on to the email step,
    // going forward picks it and continues. If the fetch returned null, this line throws.
    if (this.AuthorizationServers.Length == 1)
    {
      if (IsNavigatedBack)
      {
        NavigateBackCommand.ExecuteIfPossible();
      }
      else
      {
        this.SelectedAuthorizationServer = this.AuthorizationServers.First();
        ContinueAuthorizationServerSelectionCommand.ExecuteIfPossible();
      }
    }

    await base.ReadyAsync();
  }

  /// <inheritdoc />
  protected override void InitCommands()
  {
    base.InitCommands();

    ContinueAuthorizationServerSelectionCommand = CommandFactory.CreateAsyncCommand(
       ContinueAuthorizationServerSelection,
       CanContinueAuthorizationServerSelection);

    NavigateBackCommand = CommandFactory.CreateCommand(
        () => ShowViewModel<EmailSelectionViewModel, AuthNavModel>(new AuthNavModel { Email = Email }));
  }

  /// <summary>
  ///     Continues authorization server selection.
  /// </summary>
  /// <returns>
  ///     The authorization server selection.
  /// </returns>
  private async Task ContinueAuthorizationServerSelection()
  {
    this.ClearErrorMessage();

    // Cookie servers sign in on the login screen; other servers sign in here directly.
    if (this.SelectedAuthorizationServer.UsesCookies)
    {
      ShowViewModel<LoginViewModel, AuthNavModel>(new AuthNavModel { Email = Email, Servers = new[] { SelectedAuthorizationServer } });
    }
    else
    {
      try
        {
          // Disables both selection and continue until the sign-in attempt ends; finally resets
          // the flag even when SignIn throws.
          this.HasPendingConnection = true;
          Message = Localize("authorizationserver_connecting_with") + " " + this.SelectedAuthorizationServer.Name;

          var isSignedIn = await this._authorizationServerService
                   .SignIn(this.SelectedAuthorizationServer, Email);

          if (isSignedIn)
          {
            // On success the stack is cleared and home is forced to refresh its data.
            ShowViewModelAndClearTop<HomeViewModel>(null, new { forceRefresh = true });
          }
          else
          {
            Message = null;
            this.ErrorMessage = string.Format(Localize("authorizationserver_connection_failed"), this.SelectedAuthorizationServer.Name);
          }
        }
        finally
        {
          this.HasPendingConnection = false;
        }
    }
  }

  /// <summary>
  ///     Gets a value indicating whether authorization server selection can be continued.
  /// </summary>
  /// <returns>
  ///     A value indicating whether authorization server selection can be continued.
  /// </returns>
  private bool CanContinueAuthorizationServerSelection() =>
      this.SelectedAuthorizationServer != null && !this.HasPendingConnection;

  /// <summary>
  ///     Clears the error message.
  /// </summary>
  private void ClearErrorMessage()
  {
    this.ErrorMessage = null;
  }
}
