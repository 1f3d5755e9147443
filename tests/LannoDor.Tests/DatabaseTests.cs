/*
 * Checks the local databases that DatabaseService builds over LannoDorSqliteConnectionFactory,
 * each test in its own temporary folder. The user database stores projects and documents, and the
 * search database keeps an FTS5 index over sheet text. The common database holds cached accounts,
 * and one test upgrades it from an older table layout. Each test creates a service over the
 * folder, opens a database and then its repository with two awaits, and frees the databases it
 * opened before Dispose deletes the folder.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Database.Services;
using LannoDor.PlatformIntegrations;
using Xunit;
using SheetText = LannoDor.Client.Entities.SheetText.SheetText;

namespace LannoDor.Tests;

/// <summary>
/// The local databases, built as App.Initialize builds them: a DatabaseService over the core's
/// SQLite connection factory, with full-text search in FTS5 as the platform stand-in reports.
/// </summary>
public class DatabaseTests : IDisposable
{
    /// <summary>
    /// A new Guid for each instance; xUnit builds one instance per test, so no two tests share
    /// database files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lannodor-db-" + Guid.NewGuid());
    private readonly Account _account = new Account { Id = Guid.NewGuid(), Email = "site@example.com" };

    /// <summary>
    /// Every call builds a new service over the same folder, so a second service in one test finds
    /// the first one's files.
    /// </summary>
    private DatabaseService CreateService() => new DatabaseService(new LannoDorSqliteConnectionFactory(_folder), FTSVersion.FTS5);

    [Fact]
    public async Task UserDatabaseStoresAndReadsBackAProject()
    {
        var databases = CreateService();
        var projects = await (await databases.GetUserDatabase(_account)).GetRepository<Project>();
        var project = new Project { Id = Guid.NewGuid(), Name = "North tower", IsActive = true };

        await projects.Insert(project);

        // The predicate checks IsActive as well as Id, so the row read back must have kept the
        // flag as well as the id.
        var stored = await projects.Get(p => p.Id == project.Id && p.IsActive);
        Assert.Equal("North tower", stored.Name);
        // The user database is a file on disk at the path the service reports for the account.
        Assert.True(File.Exists(databases.GetUserDbStoragePath(_account)));
        databases.FreeDatabases(_account);
    }

    [Fact]
    public async Task SearchDatabaseFindsSheetTextByAWordOfIt()
    {
        var databases = CreateService();
        var sheetTexts = await (await databases.GetSearchDatabase(_account)).GetFTSRepository<SheetText>();
        // Both rows are in project 1; only document 8 holds the searched word, so Single proves
        // the match narrows the rows.
        await sheetTexts.InsertAll(new List<SheetText>
        {
            new SheetText { ProjectRowId = 1, DocumentRowId = 7, Text = "concrete wall" },
            new SheetText { ProjectRowId = 1, DocumentRowId = 8, Text = "steel beam" },
        });

        // The query that SheetTextService runs: the word as one phrase of its characters.
        var found = await sheetTexts.FromSql<SheetTextWithKeyword>(
            "SELECT ? as Keyword , * FROM SheetText JOIN SheetText_fts_index "
            + "WHERE SheetText.rowId = SheetText_fts_index.rowId AND SheetText.ProjectRowId = ? "
            + "AND SheetText_fts_index.FTSText MATCH ?",
            "beam", 1L, "\"b+e+a+m\"");

        // The bound values go in order: "beam" comes back as the Keyword column, 1L filters
        // ProjectRowId, and the phrase is matched.
        var match = Assert.Single(found);
        Assert.Equal(8, match.DocumentRowId);
        Assert.Equal("beam", match.Keyword);
        databases.FreeDatabases(_account);
    }

    [Fact]
    public async Task FreedDatabasesOpenAgainWithTheirData()
    {
        var databases = CreateService();
        var documents = await (await databases.GetUserDatabase(_account)).GetRepository<Document>();
        var document = new Document { Id = Guid.NewGuid(), ProjectId = Guid.NewGuid(), Name = "Level 2 plan", IsActive = true };
        await documents.Insert(document);
        var sheetTexts = await (await databases.GetSearchDatabase(_account)).GetFTSRepository<SheetText>();
        await sheetTexts.Insert(new SheetText { ProjectRowId = 3, DocumentRowId = 4, Text = "stair core" });

        // FreeDatabases with no account frees every open database, so what follows has to reopen
        // them from their files.
        databases.FreeDatabases();

        // autoCreate false means the database must already exist, which proves the data outlived
        // the freeing.
        var userDb = await databases.GetUserDatabase(_account, autoCreate: false);
        var reopened = await (await userDb.GetRepository<Document>()).GetWithRowId<DocumentWithRowId>(document.Id);
        Assert.Equal("Level 2 plan", reopened.Name);
        // DocumentWithRowId carries the SQLite rowid, which is positive for a stored row.
        Assert.True(reopened.RowId > 0);
        var searchDb = await databases.GetSearchDatabase(_account, autoCreate: false);
        var texts = await (await searchDb.GetFTSRepository<SheetText>()).FromSql(
            "SELECT SheetText.* FROM SheetText JOIN SheetText_fts_index "
            + "WHERE SheetText.rowId = SheetText_fts_index.rowId AND SheetText_fts_index.FTSText MATCH ?", "\"s+t+a+i+r\"");
        Assert.Equal("stair core", Assert.Single(texts).Text);
        databases.FreeDatabases();
    }

    [Fact]
    public async Task UpgradedAccountCacheKeepsItsRowsAndOneRowPerEmail()
    {
        // The factory is used alone here, so the old common database file exists before any
        // DatabaseService opens it.
        var factory = new LannoDorSqliteConnectionFactory(_folder);
        // A common database from before OfflineFolderStructureUpdated and DefaultLayerIsPublic were removed.
        var old = factory.GetAsyncConnection("lannodor.dat");
        await old.ExecuteAsync("CREATE TABLE CachedAccount (Email varchar primary key not null, Id varchar(36), FirstName varchar, LastName varchar, "
            + "EmailConfirmed integer, PreferredLanguage varchar, DocumentNavigationVisible integer, DocumentWPFNavigationVisible integer, "
            + "DefaultLayerIsPublic integer, TimezoneId varchar(36), OfflineFolderStructureUpdated bigint)");
        // Only Email, FirstName and the old DefaultLayerIsPublic get values; every other column
        // stays null.
        await old.ExecuteAsync("INSERT INTO CachedAccount (Email, FirstName, DefaultLayerIsPublic) VALUES (?, 'Ada', 1)", _account.Email);
        await old.CloseAsync();

        // Opening the common database through the service meets the old table and its columns.
        var accounts = await (await new DatabaseService(factory, FTSVersion.FTS5).GetCommonDatabase()).GetRepository<CachedAccount>();

        var kept = await accounts.Get(_account.Email);
        Assert.Equal("Ada", kept.FirstName);
        // The old DefaultLayerIsPublic value of 1 is expected to read back as NewLayersArePublic
        // true.
        Assert.True(kept.NewLayersArePublic);
        // Email remains the primary key after the upgrade, so a second row with the same email
        // fails.
        await Assert.ThrowsAsync<SQLite.SQLiteException>(() => accounts.Insert(new CachedAccount { Email = _account.Email }));
    }

    public void Dispose()
    {
        // Recursive, so the database files under the folder go with it.
        Directory.Delete(_folder, true);
    }
}
