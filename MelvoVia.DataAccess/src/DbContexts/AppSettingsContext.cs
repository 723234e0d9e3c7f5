/*
 * Entity Framework context over the application-settings and recent-project tables. Clear passes
 * the stored connection string to a CollectedDataContext, so it removes that context's database
 * rather than rows in these sets.
 */
using System.Data.Entity;
using MelvoVia.DataModel.ApplicationSettings;

namespace MelvoVia.DataAccess.DbContexts
{
    public class AppSettingsContext : DbContext
    {
        string connectionString;
        public string ConnectionString
        {
            get
            {
                return connectionString;
            }
        }

       public DbSet<AppSettings> AppSettings { get; set; }
       public DbSet<RecentProject> ProjectContext { get; set; }

       /// <summary>
       /// Deletes the whole database behind connectionString through CollectedDataContext. Errors
       /// are thrown to the caller.
       /// </summary>
       public void Clear()
       {
         
           try
           {
               // The using block disposes the temporary context after Clear, whether or not the
               // delete throws.
               using (CollectedDataContext context = new CollectedDataContext(connectionString))
               {
                   context.Clear();
               }
           }
           catch
           { throw; }
       }

    }


}
