namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The kind of data a ProjectSync row tracks. The values are stored; those the local
    /// database's migrations reset by number keep them (6 issues, 7 favorites, 10 daily reports,
    /// 11 workflows, 14 plan).
    /// </summary>
    public enum ProjectSyncType
    {
        Data = 0,
        Project = 1,
        ProjectList = 2,
        Structure = 3,
        Folders = 4,
        Documents = 5,
        Issues = 6,
        FavoriteMobile = 7,
        Layers = 8,
        FolderLayers = 9,
        DailyReports = 10,
        Workflow = 11,
        SmartPath = 12,
        Plan = 14,
        Sync = 16,
        Version = 17,
        Tag = 18,
        Discipline = 19,
        FileDeletion = 20,
        Photo = 21,
        PhotoV2 = 22,
        PhotoDeletion = 23,
        ImageMetadata = 24,
        SmartPathGeometriesMetric = 25,
        RadarComparison = 26,
        PlanItemsList = 27,
        PlanItemResourcesList = 28,
        PlanResourcesList = 29,
        Issue = Issues,
        Folder = Folders,
        Document = Documents,
        // The project's own row is read as Data by the global sync and stored as ProjectInfo by the
        // project sync; the smart path's is read as SmartPath and stored as SmartPathProjectData.
        ProjectInfo = Data,
        SmartPathProjectData = SmartPath,
    }
}
