/*
 * Database initializer for CollectedDataContext. When the model no longer matches, the database is
 * dropped and rebuilt. Seed then adds, by raw SQL, what the model mapping doesn't declare: a
 * self-referencing foreign key on OutputRow and two indexes.
 */
using MelvoVia.DataModel.CollectedData;
using System.Data.Entity;

namespace MelvoVia.DataAccess.DbContexts
{
    public class CollectedDataInitializer : DropCreateDatabaseIfModelChanges<CollectedDataContext>
    
    {
        protected override void Seed(CollectedDataContext context)
        {
            // trying to create recursive relation
            context.Database.ExecuteSqlCommand(
           "ALTER TABLE [OutputRow]  ADD  CONSTRAINT [FK_dbo.OutputRow_dbo.OutputRow_ParentOutputRowId] FOREIGN KEY([ParentOutputRow_Id]) REFERENCES [OutputRow] ([Id])");

            // Orders entries by parent and then RowIndex, so a parent's children can be found
            // already sorted.
            context.Database.ExecuteSqlCommand(
            "CREATE NONCLUSTERED INDEX [IX_ParentOutputRowId] ON [OutputRow] ([ParentOutputRow_Id], [RowIndex] ASC )");

            context.Database.ExecuteSqlCommand(
            "CREATE NONCLUSTERED INDEX [IX_WebPageUrl] ON [WebPage] ([Url] ASC )");



        }
    }
}
