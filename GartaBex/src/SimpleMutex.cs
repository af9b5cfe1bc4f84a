using System;
using System.Threading;

namespace GartaBex
{
    class SimpleMutex : IDisposable
	{
		Mutex mutex;

		public SimpleMutex(String name)
		{
			// Blocks until the lock is held, so the object owns it from construction; a lock abandoned by a dead owner is held too.
			mutex = new Mutex(false, name); try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
		}

		~SimpleMutex() { Dispose(false); }

		protected void Dispose(bool disposing)
		{
			if (mutex != null)
			{
				try { mutex.ReleaseMutex(); mutex.Close(); } catch { }
				// Clearing the field makes any later Close, Dispose or finalizer call do nothing.
				mutex = null;
			}
		}

		public void Close() { ((IDisposable)this).Dispose(); }

		void IDisposable.Dispose() 
		{ 
			Dispose(true); 
			GC.SuppressFinalize(this); 
		}
	}
}
