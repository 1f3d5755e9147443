#if app
using ImageSize = (int Width, int Height);
#else

#endif
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;

namespace LannoDor.Core.Services
{
	public partial class AnnotationService : IAnnotationService
	{
	    public async Task<IEnumerable<LayerViewModel>> GetLayersForDocument(
		    Document document,
		    int page,
		    ProjectRole projectRole,
		    bool skipSync,
		    Guid? previouslySelectedLayerConnectedWithId,
		    Guid? previouslySelectedFolderLayerId,
		    Guid[] hiddenConnectedLayerIds,
		    LayerViewModel previousPrivateDefaultLayer,
		    LayerViewModel previousPublicDefaultLayer
	    )
	    {
		    if (!skipSync)
		    {
			    var syncCurrentProjectTask = _issueTrackingService.Value.SyncDownCurrentProject();
			    var syncDownTask = SyncDown(document.Id);
			    await Task.WhenAll(syncCurrentProjectTask, syncDownTask);
		    }

		    var db = await GetUserDb();
		    var layerRepository = await db.GetRepository<Layer>();
		    var annotationRepository = await db.GetRepository<Annotation>();
		    var annotationGroupRepository = await db.GetRepository<AnnotationGroup>();

		    var documentFolderLayers = await _folderLayerService.GetFolderLayers(
			    document.ProjectId,
			    Array.Empty<Guid>(),
			    new[] { document.Id }
		    );

		    var userId = _accountService.Account!.Id;

		    var layers = await layerRepository.List(
			    x => x.DocumentId == document.Id && x.Page == page && x.IsActive,
			    x => x.Name
		    );

		    if (projectRole.CanOnlySeeHisOwnLayers())
		    {
			    // only allow owner to see it's own layers
			    layers = layers.Where(l =>
				    documentFolderLayers.Where(fl => fl.Permission == LayerPermission.PublicReadOnly).Select(fl => (Guid?)fl.Id).Contains(l.ConnectedWithFolderLayerId) ||

				    // userid can be null if the user is unauthenticated via an authentication code
				    l.OwnerId == userId
			    ).ToList();
		    }

		    if (layers.Any(l => l.IsPrivateDefault)
		        && layers.Any(l => l.OwnerId == userId) == false)
		    {
			    var defaultLayer = CreateDefaultLayer(
				    false,
				    connectedLayerId: previousPublicDefaultLayer?.Layer?.ConnectedWithLayerId
			    );
			    layers.Add(defaultLayer.Layer.ToLayer());
		    }

		    await ConnectDefaultLayer(
			    skipSync,
			    layers,
			    layerRepository,
			    previousPrivateDefaultLayer,
			    l => l.IsPrivateDefault,
			    true
		    );

		    await ConnectDefaultLayer(
			    skipSync,
			    layers,
			    layerRepository,
			    previousPublicDefaultLayer,
			    l => l.OwnerId == userId && l.IsPublicDefault,
			    false
		    );

		    var annotationsInDb = await annotationRepository.List(
			    x => x.DocumentId == document.Id && x.IsActive
		    );

		    var annotationGroupList = await annotationGroupRepository.List(x =>
			    x.DocumentId == document.Id && x.IsActive
		    );

		    var countGroups = annotationGroupList
			    .Where(ag => ag.GroupType == AnnotationGroupType.Count)
			    .ToArray();
		    var measureGroups = annotationGroupList
			    .Where(ag => ag.GroupType == AnnotationGroupType.Measurement)
			    .ToArray();

		    await ValidateCountGroupLegacy(
			    annotationGroupRepository,
			    layers,
			    countGroups,
			    annotationsInDb
		    );

		    Task.Run(SyncUp).FireAndForget();

		    CountGroups.ReplaceAll(countGroups);
		    MeasureGroups.ReplaceAll(
			    measureGroups.Select(ag => new MeasureGroupViewModel(ag)).ToArray()
		    );

		    DocumentViewerViewModel.LayersReady = true;

		    var layerList = layers.Select(l => new LayerFull(l, annotationsInDb.Where(a => a.LayerId == l.Id)))
			    .Select(l => new LayerViewModel(l, document, () => DocumentViewerViewModel.UsersInProject)).ToList();

		    if (await _deviceInfo.SupportsWorkflowPins(_featureService))
		    {
			    // ensure a default layer exists and retrieve workflow pin annotations
			    var defaultLayer = layerList.Where(l => l.IsOwner && l.IsPublicDefault)
				    .OrderByDescending(l => l.Annotations.Count).FirstOrDefault();
			    if (defaultLayer is null)
			    {
				    await _dispatcher.ExecuteOnMainThreadAsync(() =>
				    {
					    var publicDefaultLayer = CreateDefaultLayer(isPrivateDefault: false).Layer;
					    layerList.Add(new LayerViewModel(publicDefaultLayer, document, () => DocumentViewerViewModel.UsersInProject));
				    }, true);

				    defaultLayer = layerList.Where(l => l.IsOwner && l.IsPublicDefault)
					    .OrderByDescending(l => l.Annotations.Count).FirstOrDefault();
			    }

			    var pinAnnotations = await LoadWorkflowPinAnnotationsForPage(document, page, defaultLayer);
			    if (pinAnnotations.Any())
			    {
				    foreach (var pinAnnotation in pinAnnotations)
				    {
					    defaultLayer.Annotations.Add(pinAnnotation);
				    }
			    }
		    }

		    return layerList;
	    }
	}
}
