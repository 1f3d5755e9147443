/*
 * Closed types for each synced takeoff entity. Each is one page of SmartPathEntitySync: the rows
 * in Entities and that page's SyncPageMetadata. They add no members and only fix the row type.
 */
using LannoDor.Client.Entities.SmartPath;

namespace LannoDor.Client.Entities.SmartPath.Sync;

public class SmartPathAnnotationSync : SmartPathEntitySync<SmartPathAnnotation>
{
}

public class SmartPathGeometrySync : SmartPathEntitySync<SmartPathGeometry>
{
}

public class SmartPathLabelSync : SmartPathEntitySync<SmartPathLabel>
{
}

public class SmartPathGeometryLabelRelationSync : SmartPathEntitySync<SmartPathGeometryLabelRelation>
{
}

public class TakeoffSnapshotSync : SmartPathEntitySync<TakeoffSnapshot>
{
}

public class TakeoffSnapshotPermissionSync : SmartPathEntitySync<TakeoffSnapshotPermission>
{
}

public class TakeoffSnapshotDocumentSync : SmartPathEntitySync<TakeoffSnapshotDocument>
{
}
