using System;
using System.Threading;

using System.Collections;


namespace ZalveNor
{
    public class FtpFileEntry
    {
        public string Name;
        public DateTime Modified;
        public bool IsFolder;
        public bool IsReadOnly;
        public bool IsArchived;

        public FtpFileEntry(string newName, DateTime newTimestamp, bool isFolder, bool isReadOnly, bool isArchived)
        {
            this.Name = newName;
            this.Modified = newTimestamp;
            this.IsFolder = isFolder;
            this.IsReadOnly = isReadOnly;
            this.IsArchived = isArchived;
        }
    }

	// A unit of work for the command queue
	public class FtpOperation
	{
		public const int AddDocument = 1;
		public const int RemoveDocuments = 2;
		public const int ToggleActive = 3;
		public const int CopyArchive = 4;
		public const int CompactArchive = 5;
		public const int ColorSelected = 6;
		public const int AutoAdd = 7;
		public const int AddFiles = 8;
		public const int HandleOverflow = 9;
		public const int ShieldAction = 10;
		public const int RemoveDestination = 11;
		public const int UploadArchive = 12;
		public const int RemoveOldSnapshots = 13;
		public const int ColorByExtension = 14;
		public const int AddDocuments = 15;
		public const int DeleteSnapshots = 16;
		public const int ExtractSnapshots = 17;
		public const int DownloadArchive = 18;
        public const int CancelRun = 19;
        public const int DeleteArchive = 20;
		public const int AddDestination = 21;
		public const int DeleteTempFiles = 22;
        public const int DisableShield = 23;
		public const int EnableShield = 24;
		public const int ActivateLicense = 25;

		public int OperationCode;
		public object Payload = null;

		// Constructor
		public FtpOperation(int workType, object data)
		{
			OperationCode = workType;
			
			// When data is null, Payload keeps its default of null.
			if (data != null)
				Payload = data;
		}

	}


	// Thread safe work queue
	public class CommandQueue
	{
		// Enqueue
		public void Enqueue(object work)
		{
			lock(_LOCK)
			{
				myQueue.Enqueue(work);
				// Each Pulse, sent while the lock is held, wakes one waiting consumer per item
				// enqueued.
				Monitor.Pulse(_LOCK);
			}
		}


	
		// Dequeue
		public object Dequeue()
		{
			lock(_LOCK)
			{
				// The loop rechecks Count after each wake, so a consumer never dequeues from an
				// empty queue. It waits with no timeout.
				while(myQueue.Count == 0)
				{
					Monitor.Wait(_LOCK);
				}

				return myQueue.Dequeue();
			}
		}

		private readonly object _LOCK = new object();
		private Queue myQueue = new Queue();
	}
}
