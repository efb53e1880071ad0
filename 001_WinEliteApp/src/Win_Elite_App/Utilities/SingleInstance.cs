using System;

namespace Win_Elite_App.Utilities
{
    // "Mutex" is a synchronization primitive that grants exclusive access to a shared resource to only one process or thread.
    // This class uses "Mutex" to check whether another instance is already running.
    public class SingleInstance : IDisposable
    {
        System.Threading.Mutex singleInstMutex;
        /// <summary>
        /// True only when this process created the mutex, and so owns it.
        /// </summary>
        bool created;

        public void Dispose()
        {
            ReleaseMutex();
            GC.SuppressFinalize(this);
        }

        public bool IsSingleInstance
        { 
            get { return created; } 
        }

        public SingleInstance(string id)
        {
            try
            {
                // The Global\ prefix shares the name across sessions, and the id is wrapped in
                // braces, as in Global\{abc}. If this throws, created stays false.
                singleInstMutex = new System.Threading.Mutex(true, 
                    string.Format("Global\\{{{0}}}", id), out created);
                // Get WorldSid
                var identity = new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.WorldSid,
                    null);
                // Everyone gets full control, so processes under other accounts can open the
                // mutex.
                var mtxRule = new System.Security.AccessControl.MutexAccessRule(
                    identity,
                    System.Security.AccessControl.MutexRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow);
                var mtxSec = new System.Security.AccessControl.MutexSecurity();
                mtxSec.AddAccessRule(mtxRule);

                singleInstMutex.SetAccessControl(mtxSec);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Use C# destructor syntax for finalization code.
        /// This destructor will run only if the Dispose method does not get called.
        /// </summary>
        ~SingleInstance()
        {
            ReleaseMutex();
        }

        /// <summary>
        /// Resetting created turns a repeat call into a no-op. On the finalizer thread ReleaseMutex
        /// throws because that thread is not the owner, and the error is swallowed.
        /// </summary>
        private void ReleaseMutex()
        {
            try
            {
                if (created)
                {
                    singleInstMutex.ReleaseMutex();
                    created = false;
                }
            }
            catch (Exception) { }
        }
    }
}
