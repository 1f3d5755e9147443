/*
 * Holds per-account statistics in a file named "stats_" plus the account's UserServerId, with only
 * the UserSession table and no migrations.
 */
using LannoDor.Client.Entities;
using LannoDor.Database.Entities;
using System;

namespace LannoDor.Database
{
	internal class StatsDatabaseConnection : DatabaseConnection
	{
		private const string prefix = "stats_";

		public StatsDatabaseConnection(ISqliteConnectionFactoryBase factory, Account account) : base(factory, GetDatabaseName(account)) { }

		public static string GetDatabaseName(Account account) => $"{prefix}{account.UserServerId}.dat";

		protected override Type[] Entities => new Type[]
		{
			typeof(UserSession)
		};
	}
}
