/* What cleans a scan's errors (the scan-and-repair screen); SQLiteUtils.FixOutOfProcess hands the clean to it. */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models;

namespace Services
{
    public interface IErrorRemover
    {
        Task RemoveErrors(IEnumerable<ErrorModel> errors, CancellationToken cancellationToken);
    }
}
