using CALSAVO.Core.Models;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Services.DatabaseServices;
using CALSAVO.Core.Targets;
using CALSAVO.Licensing;

namespace CALSAVO.Core.Services;

// CONTRACT STUB: replaced by the job-run helper (issue 4)
public class JobRunner(CalsavoSession session, DatabaseServiceRouter router, TargetDeliveryService delivery, PluginCatalog plugins, LicenseService license)
{
    public IEnumerable<string> AvailableOutputNames => throw new NotImplementedException();
    public Task<JobRunResult> RunAsync(Job job, JobRunOptions options, IProgress<JobProgress>? progress = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
