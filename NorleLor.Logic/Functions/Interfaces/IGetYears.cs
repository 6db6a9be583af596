/*
 * Declares fetching the list of years in both synchronous and asynchronous forms.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IGetYears
    {
        IEnumerable<Year> GetYears();

        Task<IEnumerable<Year>> GetYearsAsync();
    }
}
