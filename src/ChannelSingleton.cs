using System.Collections;

namespace DirectshowBroadcasterNamespace
{
    /// <summary>
    /// The channels this user broadcasts on, keyed by channel id, and the
    /// windows receiving other users' broadcasts, keyed by user and channel.
    /// </summary>
    public class ChannelSingleton
    {
        private static ChannelSingleton instance = new ChannelSingleton();
        private Hashtable channels = new Hashtable();
        private Hashtable receptions = new Hashtable();

        public static ChannelSingleton getInstance()
        {
            return instance;
        }

        public Hashtable getChannelHashtable()
        {
            return channels;
        }

        public Hashtable getReceptionHashtable()
        {
            return receptions;
        }

        public void registerChannel(string channelid, DirectshowBroadcaster broadcaster)
        {
            channels[channelid] = broadcaster;
        }

        public void deregisterChannel(string channelid)
        {
            channels.Remove(channelid);
        }

        private string receptionKey(string userid, string channelid)
        {
            return userid + "[" + channelid + "]";
        }

        public bool doesReceptionExist(string userid, string channelid)
        {
            return receptions.ContainsKey(receptionKey(userid, channelid));
        }

        public BroadcastReciever getReception(string userid, string channelid)
        {
            return getReception(receptionKey(userid, channelid));
        }

        public BroadcastReciever getReception(string key)
        {
            return (BroadcastReciever)receptions[key];
        }

        public void registerReception(string userid, string channelid, BroadcastReciever b)
        {
            receptions[receptionKey(userid, channelid)] = b;
        }

        public void deregisterReception(string userid, string channelid)
        {
            receptions.Remove(receptionKey(userid, channelid));
        }
    }
}
