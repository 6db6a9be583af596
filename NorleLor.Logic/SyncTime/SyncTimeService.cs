/*
 * Reads and writes the last sync time kept on the SchoolSetting rows, the same rows the settings
 * methods of ApplicationDataManager create and edit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.SyncTime.Interfaces;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;
using NorleLor.Models.StandardModels;
namespace NorleLor.Logic.SyncTime
{
    public class SyncTimeService:ISetSyncTime, IGetSyncTime
    {
        public async Task<DateTime> GetLastSyncTimeAsync()
        {
            using (var repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                var settings = await repo.AllAsync();
                if (settings != null && settings.Any())
                {
                    return settings.First().LastSyncTime;
                }
                else
                {
                    // DateTime.MinValue is returned when no settings row exists yet.
                    return DateTime.MinValue;
                }
            }
            
            
        }
        public async Task SetLastSyncTimeAsync()
        {
            using (var repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                var settings = await repo.AllAsync();
                // Every row is stamped with the current UTC time. With no rows, nothing is stored,
                // and GetLastSyncTimeAsync keeps returning DateTime.MinValue until a settings row
                // is created.
                foreach(var setting in settings)
                {
                    setting.LastSyncTime = DateTime.UtcNow;
                }

                await repo.CommitChangesAsync();

            }
                
        }
    }
}
