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
		public const int ConnectFtp = 1;
		public const int DisconnectFtp = 2;
		public const int ListFiles = 3;
		public const int RefreshList = 4;
		public const int SaveSettings = 5;
		public const int LoadSettings = 6;
		public const int ValidateSettings = 7;
		public const int AddFiles = 8;
		public const int RemoveFiles = 9;
		public const int ClearFiles = 10;
		public const int OpenFile = 11;
		public const int UploadArchive = 12;
		public const int SetProgress = 13;
		public const int ShowProgress = 14;
		public const int HideProgress = 15;
		public const int StartTimer = 16;
		public const int StopTimer = 17;
		public const int ScheduleRun = 18;
        public const int CancelRun = 19;
        public const int DeleteArchive = 20;
		public const int ShowLog = 21;
		public const int ClearLog = 22;
        public const int ExportLog = 23;
		public const int ImportLog = 24;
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
