/*
 * Entity Framework context for collected output: contexts, tables, rows, items, columns and
 * visited web pages. OnModelCreating keeps table names singular, sets column sizes and ties each
 * OutputItem to a required OutputRow. CollectedDataInitializer's raw SQL depends on these table
 * names. Clear deletes the database if it exists, and OutputRowsQuery returns rows with their
 * tables loaded.
 */
using MelvoVia.DataModel.CollectedData;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SqlClient;
using System.Linq;

namespace MelvoVia.DataAccess.DbContexts
{
    public class CollectedDataContext : DbContext
    {
        public CollectedDataContext()   
        {
           
        }

        public CollectedDataContext(string connectionString):base(connectionString)
        {

        }

        /// <summary>
        /// Passing true makes the context own the connection, so disposing the context also
        /// disposes it.
        /// </summary>
        public CollectedDataContext(DbConnection connection)
            : base(connection, true)
        {
           
        }

        public DbSet<OutputContext> OutputContexts { get; set; }
        public DbSet<OutputTable> OutputTables { get; set; }
        public DbSet<OutputRow> OutputRows { get; set; }
        public DbSet<OutputItem> OutputItems { get; set; }
        public DbSet<OutputColumn> OutputColumns { get; set; }
        public DbSet<WebPage> WebPages { get; set; }


        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // For some bizarre reason the SQL Server DB Provider (used at runtime) has this as the default
            // whilst the SQL Server CE DB Provider (used at design-time at least) does not.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();

           



            modelBuilder.Entity<WebPage>()
                .Property(t => t.Url)
                .HasMaxLength(4000);


            modelBuilder.Entity<OutputTable>()
                .Property(t => t.TableName)
                .HasMaxLength(256);

            modelBuilder.Entity<OutputColumn>()
                .Property(t => t.ColumnName)
                .HasMaxLength(256);

            // IsMaxLength leaves Data unbounded, while the names and URL above are capped.
            modelBuilder.Entity<OutputItem>()
                .Property(s=>s.Data)
                .IsMaxLength();

            // WithRequired makes the OutputRow foreign key on OutputItem non-nullable, so an item
            // can't be saved without its row.
            modelBuilder.Entity<OutputRow>()
               .HasMany(t => t.OutputItems)
                .WithRequired(d => d.OutputRow);
        }

        public void Clear()
        {

            // Checking first means clearing a database that was never created does nothing.
            if (this.Database.Exists())
            {
                this.Database.Delete();
            }

        }

        public IQueryable<OutputRow> OutputRowsQuery()
        {
            // Include eager-loads each row's OutputTable in the same query, so r.OutputTable can
            // still be read after the context is disposed.
            return OutputRows.Include(r => r.OutputTable);
        }

    }

   
}
