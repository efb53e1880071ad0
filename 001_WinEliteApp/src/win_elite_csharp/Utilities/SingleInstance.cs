using System;
using System.Windows;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace win_elite_csharp.Utilities
{
    // class to manage the creation of a MUTEX to only allow a single instance of an application.
    // Implements the IDisposable to make it simple to instantiate within a 
    // using statement.
    public class SingleInstance : IDisposable
    {
        // private variables
        private Mutex singleInstMutex;
        private bool created;

        /// <summary>
        /// Disposes this instance by releasing the global mutex
        /// (part of IDisposable interface)
        /// </summary>
        public void Dispose()
        {
            ReleaseMutex();
            // After an explicit release, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Determines whether this instance is single.
        /// </summary>
        public bool IsSingleInstance
        {
            get { return created; }
        }   // property IsSingleInstance

        /// <summary>
        /// Initializes a new instance of the <see cref="SingleInstance"/> class.
        /// creates and registers the global mutex with the given id
        /// </summary>
        /// <param name="id">The id.</param>
        public SingleInstance(string id)
        {
            // If the Mutex constructor throws, created stays false and IsSingleInstance reports
            // false. If only the ACL step fails, created keeps its value.
            try
            {
                // create/register the global mutex with the given id (visible throughout the OS)
                singleInstMutex = new Mutex(true, string.Format("Global\\{{{0}}}", id), out created);
                // create & apply new security ACL to mutex (let users to, at least, synchronize, read & modify the mutex)
                MutexAccessRule allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                MutexSecurity securitySettings = new MutexSecurity();
                securitySettings.AddAccessRule(allowEveryoneRule);
                // add the access control to the mutex
                singleInstMutex.SetAccessControl(securitySettings);
            }
            catch (Exception )
            {
            }
        } // constructor

        /// <summary>
        /// Finalizes an instance of the <see cref="SingleInstance"/> class.
        /// </summary>
        ~SingleInstance()
        {
            ReleaseMutex();
        }   // destructor

        /// <summary>
        /// Releases the mutex.
        /// </summary>
        private void ReleaseMutex()
        {
            try
            {
                if (created)
                {
                    // Only the owning thread may release. From another thread, such as the
                    // finalizer's, this throws and is swallowed.
                    singleInstMutex.ReleaseMutex();
                    // Resetting the flag stops a second Dispose or the finalizer from releasing
                    // again.
                    created = false;
                }
            }
            catch (Exception )
            {
            }
        } // method ReleaseMutex
    } // class SingleInstance
}
