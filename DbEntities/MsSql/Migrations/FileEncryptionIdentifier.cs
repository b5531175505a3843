/*
 * Adds an optional EncryptionIdentifier text column, up to 200 characters, to dbo.File, and Down
 * removes it again.
 */
namespace DbEntities.MsSql.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class FileEncryptionIdentifier : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.File", "EncryptionIdentifier", c => c.String(maxLength: 200));
        }
        
        public override void Down()
        {
            DropColumn("dbo.File", "EncryptionIdentifier");
        }
    }
}
