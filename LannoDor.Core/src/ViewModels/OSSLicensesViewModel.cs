/*
 * Loads the open-source license list from the license service into a bindable array when the view
 * model initializes. It also exposes a command that opens a chosen license's URL on the device.
 * The array starts empty, so bindings see no items until Initialize finishes.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Core.Models;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels
{
    public class OSSLicensesViewModel : BaseViewModel
    {
        private readonly OSSLicenseService _OSSLicenseService;

        public bool IsFrench => CurrentLanguage == "fr";

        public ICommand OpenLicenseCommand { get; private set; } = null!;

        public OSSLicensesViewModel(OSSLicenseService OSSLicenseService)
        {
            _OSSLicenseService = OSSLicenseService;
        }

        public LicenseItemModel[] Licenses { get => _licenses; private set => SetProperty(ref _licenses, value); }
        private LicenseItemModel[] _licenses = System.Array.Empty<LicenseItemModel>();

        public override async Task Initialize()
        {
            await base.Initialize();
            Licenses = await _OSSLicenseService.GetLicenses();
        }

        protected override void InitCommands()
        {
            base.InitCommands();
            // The command takes the tapped license item as its parameter and passes its LicenseUrl
            // to DeviceInfo.OpenUrl; the property stays null until InitCommands runs.
            OpenLicenseCommand = CommandFactory.CreateCommand<LicenseItemModel>((LicenseItemModel license) => DeviceInfo.OpenUrl(license.LicenseUrl));
        }
    }
}
