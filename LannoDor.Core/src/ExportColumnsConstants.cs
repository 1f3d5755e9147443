/*
 * Fixed GUIDs that identify computed export columns. These columns do not come from template
 * fields, and the constants are grouped by topic. Each value is parsed from a literal string when
 * the class is first used. A malformed literal would therefore make every member of the class fail
 * on first access.
 */
namespace LannoDor.Core
{
    /// <summary>
    /// Centralized GUIDs for special export columns.
    /// These columns are calculated dynamically and not tied to specific template fields.
    /// </summary>
    public static class ExportColumnsConstants
    {
        // Basic Information
        public static readonly Guid None = Guid.Parse("345fcfda-feeb-434a-8581-9ee82162ef34");
        /// <summary>
        /// Code that handles columns matches them by these exact values. A new column needs its own
        /// distinct literal, because two equal values could not be told apart.
        /// </summary>
        public static readonly Guid Number = Guid.Parse("92e81f11-8357-4d6c-8302-f41da0b045d5");
        public static readonly Guid Status = Guid.Parse("c9c40c98-552c-4f37-b35e-7594a6ec5882");
        public static readonly Guid Category = Guid.Parse("5c86aff7-e545-4a22-9194-a646163d3794");
        public static readonly Guid Description = Guid.Parse("7d2999b7-1585-4fef-a130-db4552ff99d3");

        // People
        public static readonly Guid Assignees = Guid.Parse("bb6cd145-4eb3-41f9-b645-3df686864a1b");
        public static readonly Guid CreatedBy = Guid.Parse("fff61784-7882-4fea-a176-30bc010644c0");

        // Location
        public static readonly Guid List = Guid.Parse("8556604f-3de8-4e7b-b647-b72ddce524b4");
        public static readonly Guid Location = Guid.Parse("eac735a5-a56f-45e8-bb8f-6d9b38c99f7f");
        public static readonly Guid Document = Guid.Parse("48ae0035-2faf-4b07-953e-d2881c06ae84");

        // Priority & Scheduling
        public static readonly Guid Priority = Guid.Parse("4b5b30ab-495f-4e3c-80a3-cbadb134c6b8");
        public static readonly Guid DueDate = Guid.Parse("3615e670-f76c-46a4-a217-55b76e3a055e");

        // Files & Communication
        public static readonly Guid Photos = Guid.Parse("22220d6d-3228-4a0d-9c61-633730bc1295");
        public static readonly Guid Comments = Guid.Parse("566f1087-5caa-48b5-98c3-83339976ffb0");
        public static readonly Guid History = Guid.Parse("d3b91f3d-7b2b-4dff-ad49-899ce98515a9");
    }
}
