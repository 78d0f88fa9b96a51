/*
 * Keeps signed-in sessions in a static table keyed by a random id. Constructing a Session
 * registers it at once, and find looks it up by that id. Both take a lock, because requests run on
 * separate threads.
 */
using System;
using System.Collections.Generic;

namespace httpserv
{
    public class User
    {
        public string Username;
        public bool IsAdmin;

        public User(string Username, bool IsAdmin)
        {
            this.Username = Username;
            this.IsAdmin = IsAdmin;
        }
    }

    public class Session
    {
        static Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        public string sid = Guid.NewGuid().ToString("N");
        public Dictionary<string, string> parameters = new Dictionary<string, string>();
        public User user;

        public Session(User user)
        {
            this.user = user;
            lock (sessions)
            {
                sessions[sid] = this;
            }
        }

        public static Session find(string sid)
        {
            lock (sessions)
            {
                Session oSession;
                // An unknown id leaves oSession null, so find returns null.
                sessions.TryGetValue(sid, out oSession);
                return oSession;
            }
        }
    }
}
