namespace DbEntities.MsSql.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class FileEncryptionIdentifier : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(FileEncryptionIdentifier));
        
        string IMigrationMetadata.Id
        {
            get { return "201710241314449_FileEncryptionIdentifier"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
