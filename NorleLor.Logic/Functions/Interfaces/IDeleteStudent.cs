/*
 * Declares removing students by id in bulk, with the single-id variant kept but marked obsolete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorleLor.Logic.Functions.Interfaces
{
    public interface IDeleteStudent
    {
        [Obsolete("Not currently in use so marked obsolete")]
        Task<bool> RemoveAsync(Guid id);

        Task<bool> RemoveAllAsync(IEnumerable<Guid> ids);
    }
}
