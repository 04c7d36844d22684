using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Threading.Tasks;

namespace Utilities.Device
{
    /// <summary>
    /// Implement the EventHandler mechanism to be a delegate and be accessible from outside the current Appdomain
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class RemotingFriendlyEvent<T> : MarshalByRefObject
    {
        /// <summary>
        /// Guards the event field and the removal list; delegates are never invoked while it is
        /// held.
        /// </summary>
        object syncLock = new object();

        /// <summary>
        /// List of invalid delegates to be unregistered
        /// </summary>
        List<EventHandler<T>> delegatesToRemove = new List<EventHandler<T>>();

        /// <summary>
        /// Regular event over a delegate
        /// </summary>
        event EventHandler<T> InternalEvent;

        /// <summary>
        /// Registers a delegate to be called when the event occur.
        /// </summary>
        /// <param name="handler"></param>
        public void Register(EventHandler<T> handler)
        {
            lock (this.syncLock)
            {
                InternalEvent += handler;
            }
        }

        /// <summary>
        /// Unregisters a delegate
        /// </summary>
        /// <param name="handler"></param>
        public void Unregister(EventHandler<T> handler)
        {
            lock (this.syncLock)
            {
                InternalEvent -= handler;
            }
        }

        /// <summary>
        /// Signals the event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        /// <param name="dispatchAsynchronously"></param>
        public void Signal(object sender, T eventArgs, bool dispatchAsynchronously = false)
        {
            Delegate[] internalInvocationList = null;
            lock (this.syncLock)
            {
                if (InternalEvent != null)
                {
                    // Delegates that failed during an earlier dispatch are only removed here, at
                    // the start of the next Signal.
                    foreach (EventHandler<T> invalidDelegate in delegatesToRemove)
                    {
                        InternalEvent -= invalidDelegate;
                    }

                    this.delegatesToRemove.Clear();

                    // Make a local copy of the invocation list while we're locked, but don't
                    // invoke the delegates yet.
                    internalInvocationList = InternalEvent?.GetInvocationList();
                }

                // With no subscribers an empty array is used so the loop below does nothing.
                if (internalInvocationList == null)
                    // Internal Event is null, meaning there are no delegates
                    internalInvocationList = new Delegate[0];
            }

            // It is generally a bad idea to invoke delegates while holding a lock
            foreach (Delegate del in internalInvocationList)
            {
                // In the asynchronous case exceptions other than RemotingException are lost in the
                // task, and the order of handlers is not kept.
                if (dispatchAsynchronously)
                {
                    // No need to wait for this delegate to fire, the intent is to send a notification to user. 
                    // It does not influence the SDK operation.
                    Task.Run(() => DispatchDelegate(del, sender, eventArgs));
                }
                else
                {
                    // Execute the delegate synchronously
                    DispatchDelegate(del, sender, eventArgs);
                }
            }
        }

        /// <summary>
        /// Makes the class work with an infinite lifetime.
        /// </summary>
        /// <returns>null</returns>
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting lease an unlimited lifetime, so a remote holder of
            // this object keeps it usable.
            return null;
        }

        /// <summary>
        /// Dispatch the delegate but catch a RemotingException. 
        /// This exception indicates that a crappy managed event is subscribed to the delegate, the delegate should no longer be in the list of delegates, 
        /// the list won't be altered until the 'Signal' method is invoked again.
        /// </summary>
        private void DispatchDelegate(Delegate del, object sender, T eventArgs)
        {
            EventHandler<T> faultyDelegate = null;
            try
            {
                // Locking on each delegate stops one handler from running twice at once when
                // asynchronous signals overlap.
                lock (del)
                {
                    faultyDelegate = (EventHandler<T>)del;

                    faultyDelegate.Invoke(sender, eventArgs);
                }
            }
            catch (RemotingException)
            {
                // I noticed that I got a reference of the dead object, whose type is 'DelegateSerializationHolder'. 
                // I couldn't find any information about it so I decided that I won't be able to determine when the target object is destroyed
                // ,the 'Target' property returns null, but the 'ToString()' representation of the target outputs {SocketException}.
                // And eventually the exception is thrown when we try to invoke the delegate.
                lock (this.syncLock)
                {
                    // Destroy the delegate reference that is not serializable. If we don't destroy it the Delegate GetInvocationList()
                    // will always throw the exception when we try to invoke the invalid delegates again.
                    delegatesToRemove.Add(faultyDelegate);
                }
            }
        }
    }
}
