/* The installed device drivers. */
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces.DriversUpdater
{
    public interface IDriversUpdaterService
    {
        Task<List<DriverItem>> GetDriversAsync();
    }
}
