/*
 * Keeps a process-wide table of peers seen on the local network, keyed by user ID, and watches
 * each one for silence. Add either refreshes a known peer's endpoint and timestamp or creates a
 * new entry, and returns true only for a new one. Get returns the stored endpoint or null, and
 * Remove stops the peer's watcher. Each peer object starts its own background watcher when it is
 * constructed.
 */
using System;
using System.Collections;
using System.Net;
using System.Threading;

namespace Galrarix.Net
{
    public static class LanUserQueue
    {
        /// <summary>
        /// The synchronized wrapper lets Add, Remove and Get be called from several threads; every
        /// value stored is a LanUser.
        /// </summary>
        static readonly Hashtable LanUserList = Hashtable.Synchronized(new Hashtable());
        public static bool Add(int userId, IPEndPoint remoteEP)
        {
            var existingUser = LanUserList[userId] as LanUser;
            if (existingUser != null)
            {
                // Refreshing LastTime is what keeps a known peer's watcher from reporting it
                // offline.
                existingUser.EndPoint = remoteEP;
                existingUser.LastTime = DateTime.Now;
                return false;
            }
            else
            {
                LanUserList[userId] = new LanUser { ID = userId, EndPoint = remoteEP, LastTime = DateTime.Now };
                return true;
            }
        }
        public static bool Remove(int userId)
        {
            if (LanUserList.ContainsKey(userId))
            {
                var user = LanUserList[userId] as LanUser;
                // Clearing the flag lets the watcher thread leave its loop at its next check, at
                // most about ten seconds later.
                if (user != null) user.IsSelfTesting = false;
                LanUserList.Remove(userId);
                return true;
            }
            return false;
        }

        public static IPEndPoint Get(int userId)
        {
            var user = LanUserList[userId] as LanUser;
            return user != null ? user.EndPoint : null;
        }
    }

    public class LanUser
    {
        public int ID { get; set; }

        public IPEndPoint EndPoint { get; set; }

        public DateTime LastTime { get; set; }

        internal bool IsSelfTesting = true;

        public LanUser()
        {
            this.LastTime = DateTime.Now;
            var thread = new Thread(() =>
            {
                while (IsSelfTesting)
                {
                    // The check runs every 10 seconds against a 30-second limit. A silent peer is
                    // therefore reported offline between 30 and about 40 seconds after its last
                    // Add, and the watcher then ends.
                    if ((DateTime.Now - this.LastTime).TotalSeconds > 30)
                    {
                        MsgEvents.RaiseLanUserOnlineChangedEvent(this.ID, this.EndPoint, false);
                        break;
                    }
                    Thread.Sleep(10000);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
