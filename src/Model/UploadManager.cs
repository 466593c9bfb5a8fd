using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using ObriNor.Extensions;
using ObriNor.Model.Services;
using log4net;

namespace ObriNor.Model
{
    internal class UploadManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // This variable limits the size of each upload transfer, when data is sent to the cloud, it is sent in small chunks.  If the chunk size is larger, the transfer is quicker (since there is less overhead), however it takes longer to timeout if it fails.
        private const int maxChunkSize = 128000;
        /// <summary>
        /// One worker thread means devices upload strictly one after another.
        /// </summary>
        private const int maxUploads = 1; //upload one device at a time

        private static UploadManager _instance = new UploadManager();

        private TaskQueue<UploadJob> _uploadQueue;

        private UploadManager()
        {
            _uploadQueue = new TaskQueue<UploadJob>(maxUploads, Upload);
        }

        public static UploadManager Instance { get { return _instance; } }

        public void AddJobs(List<UploadJob> jobs)
        {
            // Jobs added while a cancel is pending are dropped entirely rather than queued for
            // later.
            if (!ApplicationStateManager.Instance.IsCancelPending)
           {
                foreach (UploadJob job in jobs)
                {
                    _uploadQueue.EnqueueTask(job);
                }
            }
        }

        public void Upload(UploadJob job)
        {
            bool failed = false;
            UnitService.SendFiles(job, maxChunkSize, (fileSize, error) =>
            {
                if (error != null)
                {
                    // A failed upload is reported as such and is not sent for processing.
                    failed = true;
                    if (error is AccessDeniedException)
                    {
                        // Access denied empties the whole queue, so no other pending device
                        // uploads run under the same credentials.
                        _uploadQueue.Clear();
                    }
                    if (job.UpdateProgress != null)
                    {
                        job.UpdateProgress(-1);
                    }
                }
                else
                {
                    if (job.UpdateProgress != null)
                    {
                        job.UpdateProgress(fileSize);
                    }
                }
            });

            if (!failed && !ApplicationStateManager.Instance.IsCancelPending)
            {
                var processTask = Task.Run(() => UnitService.SendProcessRequest(job));

                // The request runs on without being waited for; a fault is logged once it ends.
                processTask.FireAndForget();
            }
        }

        public void Clear()
        {
            _uploadQueue.Clear();
        }

        public void Stop()
        {
            _uploadQueue.Clear();
            // Dispose waits for the current upload to finish, so Stop blocks until then.
            _uploadQueue.Dispose();
        }
    }
}
