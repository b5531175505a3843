/*
 * Builds the starting schema of four tables: file sets, the files and access tokens that belong to
 * a set, and downloads recorded against a token. Every foreign key cascades on delete, so removing
 * a file set also removes its files and tokens, and through the tokens their downloads. Down
 * undoes all of it.
 */
namespace DbEntities.MsSql.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class InitialMigration : DbMigration
    {
        public override void Up()
        {
            // The AccessToken column gets a unique index, so no two tokens can share a value.
            // ExternalId is indexed but not unique and may be null.
            CreateTable(
                "dbo.AccessToken",
                c => new
                    {
                        Id = c.Guid(nullable: false),
                        FileSetId = c.Guid(nullable: false),
                        ExternalCreated = c.DateTime(nullable: false),
                        DateTimeExpiresUtc = c.DateTime(nullable: false),
                        MaximumDownloads = c.Int(),
                        ExternalId = c.String(maxLength: 200),
                        AccessToken = c.String(maxLength: 100),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.FileSet", t => t.FileSetId, cascadeDelete: true)
                .Index(t => t.FileSetId)
                .Index(t => t.ExternalId, name: "IX_AccessToken_ExternalId")
                .Index(t => t.AccessToken, unique: true, name: "IX_AccessToken_AccessToken");
            
            // ExternalId is required here, but its index is not unique, so several file sets may
            // share one. The expiration time has its own index.
            CreateTable(
                "dbo.FileSet",
                c => new
                    {
                        Id = c.Guid(nullable: false),
                        ExternalId = c.String(nullable: false, maxLength: 200),
                        RootPath = c.String(nullable: false, maxLength: 200),
                        DownloadUrl = c.String(maxLength: 200),
                        ExpirationDateTimeUtc = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .Index(t => t.ExternalId, name: "IX_FileSet_ExternalId")
                .Index(t => t.ExpirationDateTimeUtc, name: "IX_FileSet_ExpirationDateTimeUtc");
            
            // RelativePathAndFilename allows 1000 characters, against 200 for the other string
            // columns. Each file must point to an existing file set.
            CreateTable(
                "dbo.File",
                c => new
                    {
                        Id = c.Guid(nullable: false),
                        RelativePathAndFilename = c.String(nullable: false, maxLength: 1000),
                        DownloadUrl = c.String(nullable: false, maxLength: 200),
                        FileSetId = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.FileSet", t => t.FileSetId, cascadeDelete: true)
                .Index(t => t.FileSetId);
            
            // Each download row belongs to one access token and is deleted with it.
            // BytesDownloaded is a 32-bit int, holding at most 2,147,483,647.
            CreateTable(
                "dbo.Download",
                c => new
                    {
                        Id = c.Guid(nullable: false),
                        AccessTokenId = c.Guid(nullable: false),
                        DownloadDateTimeUtc = c.DateTime(nullable: false),
                        BytesDownloaded = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.AccessToken", t => t.AccessTokenId, cascadeDelete: true)
                .Index(t => t.AccessTokenId);
            
        }
        
        /// <summary>
        /// Reverses Up in three passes: first foreign keys, then indexes, then tables.
        /// </summary>
        public override void Down()
        {
            DropForeignKey("dbo.Download", "AccessTokenId", "dbo.AccessToken");
            DropForeignKey("dbo.AccessToken", "FileSetId", "dbo.FileSet");
            DropForeignKey("dbo.File", "FileSetId", "dbo.FileSet");
            // Indexes are dropped by name or by column, matching how Up created them.
            DropIndex("dbo.Download", new[] { "AccessTokenId" });
            DropIndex("dbo.File", new[] { "FileSetId" });
            DropIndex("dbo.FileSet", "IX_FileSet_ExpirationDateTimeUtc");
            DropIndex("dbo.FileSet", "IX_FileSet_ExternalId");
            DropIndex("dbo.AccessToken", "IX_AccessToken_AccessToken");
            DropIndex("dbo.AccessToken", "IX_AccessToken_ExternalId");
            DropIndex("dbo.AccessToken", new[] { "FileSetId" });
            // All foreign keys are already gone at this point. Download and File still drop before
            // the tables they referenced.
            DropTable("dbo.Download");
            DropTable("dbo.File");
            DropTable("dbo.FileSet");
            DropTable("dbo.AccessToken");
        }
    }
}
