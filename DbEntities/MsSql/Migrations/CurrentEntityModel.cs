/*
 * Reshapes four tables. AccessToken trades its expiry, external-creation and download-limit
 * columns for creation, expiration and revocation timestamps. FileSet and File gain an application
 * id and a name, and File also a path, length and MIME type, in place of root paths, relative
 * paths and download URLs. Download trades its timestamp and byte count for new ones. Down undoes
 * Up step for step: it drops every column Up adds and re-adds every column Up drops. No values are
 * copied between old and new columns, so either direction loses what the dropped columns held.
 */
namespace DbEntities.MsSql.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class CurrentEntityModel : DbMigration
    {
        public override void Up()
        {
            // The ExternalId index is dropped first and created again after the AlterColumn below,
            // because SQL Server will not alter a column that an index depends on.
            DropIndex("dbo.FileSet", "IX_FileSet_ExternalId");
            AddColumn("dbo.AccessToken", "ExpirationDateTimeUtc", c => c.DateTime(nullable: false));
            AddColumn("dbo.AccessToken", "CreationDateTimeUtc", c => c.DateTime(nullable: false));
            AddColumn("dbo.AccessToken", "RevocationDateTimeUtc", c => c.DateTime());
            AddColumn("dbo.FileSet", "ApplicationId", c => c.String(nullable: false, maxLength: 200));
            AddColumn("dbo.FileSet", "Name", c => c.String(nullable: false, maxLength: 200));
            AddColumn("dbo.File", "Path", c => c.String(nullable: false, maxLength: 1000));
            AddColumn("dbo.File", "Name", c => c.String(nullable: false, maxLength: 200));
            AddColumn("dbo.File", "ApplicationId", c => c.String(nullable: false, maxLength: 200));
            AddColumn("dbo.File", "Length", c => c.Long(nullable: false));
            AddColumn("dbo.File", "MimeType", c => c.String(maxLength: 200));
            AddColumn("dbo.Download", "CreationDateTimeUtc", c => c.DateTime(nullable: false));
            AddColumn("dbo.Download", "DownloadSize", c => c.Int(nullable: false));
            // ExternalId keeps its 200-character limit but becomes nullable, so a file set may now
            // have no external id.
            AlterColumn("dbo.FileSet", "ExternalId", c => c.String(maxLength: 200));
            CreateIndex("dbo.FileSet", "ExternalId", name: "IX_FileSet_ExternalId");
            DropColumn("dbo.AccessToken", "ExternalCreated");
            DropColumn("dbo.AccessToken", "DateTimeExpiresUtc");
            DropColumn("dbo.AccessToken", "MaximumDownloads");
            DropColumn("dbo.FileSet", "RootPath");
            DropColumn("dbo.FileSet", "DownloadUrl");
            DropColumn("dbo.File", "RelativePathAndFilename");
            DropColumn("dbo.File", "DownloadUrl");
            DropColumn("dbo.Download", "DownloadDateTimeUtc");
            DropColumn("dbo.Download", "BytesDownloaded");
        }
        
        public override void Down()
        {
            AddColumn("dbo.Download", "BytesDownloaded", c => c.Int(nullable: false));
            AddColumn("dbo.Download", "DownloadDateTimeUtc", c => c.DateTime(nullable: false));
            AddColumn("dbo.File", "DownloadUrl", c => c.String(nullable: false, maxLength: 200));
            AddColumn("dbo.File", "RelativePathAndFilename", c => c.String(nullable: false, maxLength: 1000));
            AddColumn("dbo.FileSet", "DownloadUrl", c => c.String(maxLength: 200));
            AddColumn("dbo.FileSet", "RootPath", c => c.String(nullable: false, maxLength: 200));
            AddColumn("dbo.AccessToken", "MaximumDownloads", c => c.Int());
            AddColumn("dbo.AccessToken", "DateTimeExpiresUtc", c => c.DateTime(nullable: false));
            AddColumn("dbo.AccessToken", "ExternalCreated", c => c.DateTime(nullable: false));
            // As in Up, the index must be gone before ExternalId is altered; it is recreated as
            // the last step.
            DropIndex("dbo.FileSet", "IX_FileSet_ExternalId");
            // Restoring NOT NULL fails if any FileSet row has a null ExternalId by then.
            AlterColumn("dbo.FileSet", "ExternalId", c => c.String(nullable: false, maxLength: 200));
            DropColumn("dbo.Download", "DownloadSize");
            DropColumn("dbo.Download", "CreationDateTimeUtc");
            DropColumn("dbo.File", "MimeType");
            DropColumn("dbo.File", "Length");
            DropColumn("dbo.File", "ApplicationId");
            DropColumn("dbo.File", "Name");
            DropColumn("dbo.File", "Path");
            DropColumn("dbo.FileSet", "Name");
            DropColumn("dbo.FileSet", "ApplicationId");
            DropColumn("dbo.AccessToken", "RevocationDateTimeUtc");
            DropColumn("dbo.AccessToken", "CreationDateTimeUtc");
            DropColumn("dbo.AccessToken", "ExpirationDateTimeUtc");
            CreateIndex("dbo.FileSet", "ExternalId", name: "IX_FileSet_ExternalId");
        }
    }
}
