using KeyDevice;
using System;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
namespace InstanceLock
{
    // This class suppoty singletone mode to the driver DLL.
    // Since this is used in multithread environment, first designer signals on mutex to 
    // get exclusive access to target.
    internal static class InstanceMutex
    {
        // this value indicate time-out of mutex
        private const Int32 MUTEX_TIMEOUT = 2000;

        // mutex used to provide singlton service
        private static Mutex globalMutex = null;

        // Acquire
        internal static Int64 Acquire()
        {
            // Opens or creates the system-wide named mutex. It returns 0 or throws
            // ApplicationException.
            Boolean mutexNotExist = false;
            Boolean unauthorized = false;
            Boolean mutexCreated = false;

            try
            {
                // Each of the two failures below leads to its own recovery path.
                globalMutex = Mutex.OpenExisting(KeyConstants.MutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                mutexNotExist = true;
            }
            catch (UnauthorizedAccessException)
            {
                unauthorized = true;
            }

            // initiallyOwned is false, so the mutex stays free until WaitForLock.
            if (mutexNotExist)
            {
                String sid = System.Environment.UserDomainName + @"\" + System.Environment.UserName;
                MutexAccessRule rule;

                // Ensure the current user is allowed to access
                // the mutex. 
                MutexSecurity securitySettings = new MutexSecurity();

                // Denies the current user Modify and Synchronize, which leaves the mutex unusable
                // for waiting.
                rule = new MutexAccessRule(sid,
                                           MutexRights.Modify | MutexRights.Synchronize,
                                           AccessControlType.Deny);
                securitySettings.AddAccessRule(rule);

                // Keeps the right to read and change permissions. The unauthorized branch depends
                // on this to rewrite the access list later.
                rule = new MutexAccessRule(sid,
                                           MutexRights.ReadPermissions | MutexRights.ChangePermissions,
                                           AccessControlType.Allow);
                securitySettings.AddAccessRule(rule);

                // Create a Global mutex, with initial access rules
                // denying the current user the right to modify
                // the mutex or wait on the mutex. Creating the mutex
                // will be allowed, but using it will not.
                globalMutex = new Mutex(false,
                                        KeyConstants.MutexName,
                                        out mutexCreated,
                                        securitySettings);
                // Another process created the mutex between OpenExisting and this call.
                if (!mutexCreated)
                {
                    throw new ApplicationException(@"Multiple instances of the mutex found.");
                }
            }
            else if (unauthorized)
            {
                try
                {
                    // Opens with permission rights only, since waiting is still denied.
                    globalMutex = Mutex.OpenExisting(
                                        KeyConstants.MutexName,
                                            MutexRights.ReadPermissions
                                            | MutexRights.ChangePermissions);

                    MutexSecurity securitySettings = globalMutex.GetAccessControl();
                    String sid = System.Environment.UserDomainName + @"\" + System.Environment.UserName;
                    MutexAccessRule rule = new MutexAccessRule(sid,MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Deny);

                    // Removes the deny rule and adds a matching allow before saving. Otherwise the
                    // reopen below would fail again.
                    securitySettings.RemoveAccessRule(rule);

                    rule = new MutexAccessRule(sid,MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow);
                    securitySettings.AddAccessRule(rule);
                    globalMutex.SetAccessControl(securitySettings);

                    // Reopens with default rights so that WaitForLock can wait on the mutex.
                    globalMutex = Mutex.OpenExisting(KeyConstants.MutexName);
                }
                catch (UnauthorizedAccessException ae)
                {
                    throw new ApplicationException(@"Multiple instances of the mutex found.", ae);
                }
            }

            return 0;
        }

        internal static Int64 WaitForLock()
        {
            try
            {
                // Waits up to 2000 ms. Returns 1 on timeout and 2 on any exception, including a
                // call before Acquire, while globalMutex is still null.
                if (!globalMutex.WaitOne(MUTEX_TIMEOUT, true))
                {
                    return 1;
                }
            }
            catch (Exception)
            {
                return 2;
            }

            return 0;
        }

        internal static Int64 Release()
        {
            try
            {
                // Throws unless the calling thread owns the mutex. That case is reported as 1.
                globalMutex.ReleaseMutex();
            }
            catch (Exception)
            {
                return 1;
            }

            return 0;
        }
    }
}
