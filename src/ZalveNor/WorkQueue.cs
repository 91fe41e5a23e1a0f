namespace ZalveNor
{
	public class WorkQueue
	{
		private readonly object syncRoot = new object();
		private System.Collections.Queue items = new System.Collections.Queue();

		 public WorkQueue()
		{
		}

		 public void Enqueue(object item)
		{
		    lock(syncRoot)
			{
				items.Enqueue(item);
				System.Threading.Monitor.Pulse(syncRoot);
			}
		}

		 public object Dequeue()
		{
			lock(syncRoot)
			{
				// Recheck in a loop: after waking, another consumer may already have taken the
				// item.
				while(items.Count==0) 
					System.Threading.Monitor.Wait(syncRoot);

				return items.Dequeue();
			}		
		}
	}
}
