/*
 * Lists the deployment environments that the embedded config JSON selects, with fixed numeric
 * values 0 to 3.
 */
namespace LannoDor.Settings
{
	public enum AppEnvironment
	{
		DEV = 0,
		QA = 1,
		PAT = 2,
		Production = 3
	}
}
