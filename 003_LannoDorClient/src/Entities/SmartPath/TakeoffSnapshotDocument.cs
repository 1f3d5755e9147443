namespace LannoDor.Client.Entities.SmartPath;

public class TakeoffSnapshotDocument
{
}
