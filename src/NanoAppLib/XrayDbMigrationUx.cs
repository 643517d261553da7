/*
 * Runs the database migration on a dedicated background thread of the given priority and reports
 * the outcome through the returned task: completed on success, cancelled on
 * OperationCanceledException, faulted with any other exception. TryMigrate returns before the
 * migration ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.NanoMineral.Database;

namespace NanoAppLib
{
    public class XrayDbMigrationUx
    {
        private readonly IXRayDbContextFactory _dbContextFactory;

        public XrayDbMigrationUx(IXRayDbContextFactory dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        public Task TryMigrate(ThreadPriority threadPriority)
        {
            var completion = new TaskCompletionSource<bool>();
            var thread = new Thread(() =>
            {
                try
                {
                    _dbContextFactory.MigrateToLatest();
                    completion.SetResult(true);
                }
                catch (OperationCanceledException)
                {
                    completion.SetCanceled();
                }
                catch (Exception e)
                {
                    completion.SetException(e);
                }
            }) { IsBackground = true, Priority = threadPriority };
            thread.Start();
            return completion.Task;
        }
    }
}
