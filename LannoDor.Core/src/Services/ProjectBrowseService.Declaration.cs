using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Settings;
using static LannoDor.Client.Entities.ItemType;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService : IProjectBrowseService
{
}
