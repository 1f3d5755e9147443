/*
 * Async key-value secure storage; GetValue's defaultValue is null unless given, and DeleteKey is
 * synchronous.
 */
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
    public interface ISecureStorageService
	{
		Task<string> GetValue(string key, string defaultValue = null);
		Task SetValue(string key, string value);
		bool DeleteKey(string key);
		Task<bool> HasKey(string key);
    }
}
